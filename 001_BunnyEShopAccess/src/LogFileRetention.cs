/*
 * Finds timestamp-named log archives in the loader's Logs folder and deletes those last written
 * more than seven days before the given time, counting deletions, in-use files and other failures
 * in a Result. Clean first validates the base directory through ValidateRoot, which refuses
 * relative paths, a volume root and any path with a reparse point on it. RejectLinks is then
 * applied again to the Logs folder and to each file, both before and after the file is opened.
 * LogCleanupSchedule lets a run start at most once per hour of elapsed clock time.
 * LogMaintenanceHandler runs Clean on a worker task, polls it each frame, logs the counts, and
 * queues a single spoken notice when anything is reported.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using MelonLoader.Utils;

namespace BunnyEShopAccess;

/// <summary>Explicitly deletes only MelonLoader-generated logs outside a conservative recovery window.</summary>
internal static class LogFileRetention
{
    /// <summary>
    /// Files last written at or after utcNow minus this span are kept; e.g. with utcNow at noon on
    /// day 10, anything written since noon on day 3 stays.
    /// </summary>
    internal static readonly TimeSpan Retention = TimeSpan.FromDays(7);
    /// <summary>
    /// Pre-filter on shape only: six groups of one or two digits, such as 24-5-7_9-3-1.log. Any
    /// other .log name is skipped and never opened.
    /// </summary>
    private static readonly Regex ArchiveName = new(
        @"^\d{1,2}-\d{1,2}-\d{1,2}_\d{1,2}-\d{1,2}-\d{1,2}\.log$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Filled by one Clean call; Errors gets one "name: message" entry per file that failed with an
    /// I/O or access error that was neither in-use nor already gone.
    /// </summary>
    internal sealed class Result
    {
        internal int Deleted;
        internal int InUse;
        internal readonly List<string> Errors = [];
    }

    /// <summary>
    /// Returns an empty Result when the Logs folder is absent. A failure in ValidateRoot or in the
    /// folder-level RejectLinks throws out of Clean, so the calling task faults instead of
    /// returning counts.
    /// </summary>
    internal static Result Clean(string baseDirectory, DateTime utcNow)
    {
        string root = ValidateRoot(baseDirectory);
        string directory = Path.Combine(root, "MelonLoader", "Logs");
        var result = new Result();
        if (!Directory.Exists(directory))
            return result;
        RejectLinks(directory);
        // Example: utcNow 2:00 on day 10 gives a cutoff of 2:00 on day 3; a file written at 1:59
        // on day 3 is old enough to delete.
        DateTime cutoff = utcNow - Retention;
        foreach (string path in Directory.EnumerateFiles(directory, "*.log", SearchOption.TopDirectoryOnly))
        {
            string name = Path.GetFileName(path);
            // The regex accepts impossible values; TryParseExact with one- or two-digit year
            // formats also rejects names that are not a real date and time, such as a month of 13.
            if (!ArchiveName.IsMatch(name) || !DateTime.TryParseExact(Path.GetFileNameWithoutExtension(name),
                    new[] { "y-M-d_H-m-s", "yy-M-d_H-m-s" }, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out _))
                continue;
            try
            {
                // Each file is checked by itself because a file can be a reparse point even when
                // its folder is not.
                RejectLinks(path);
                // This first check comes before the open, so recent files are never opened at all.
                if (File.GetLastWriteTimeUtc(path) >= cutoff)
                    continue;
                // FileShare.Delete keeps the active appender unable to reopen this path.
                using var handle = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete);
                // Repeated after the handle is open, so a file replaced by a link or written to
                // between the first check and the open is still kept.
                RejectLinks(path);
                if (File.GetLastWriteTimeUtc(path) >= cutoff)
                    continue;
                // The handle was opened with FileShare.Delete, so it does not block this delete.
                File.Delete(path);
                result.Deleted++;
            }
            catch (IOException error) when ((error.HResult & 0xFFFF) is 32 or 33)
            {
                // A sharing or lock failure (low 16 bits of HResult equal to 32 or 33), such as
                // opening a log still held for writing, counts as in use, not as an error.
                result.InUse++;
            }
            catch (FileNotFoundException)
            {
                // Another process already removed it; it no longer consumes space.
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Other I/O and access failures are only recorded, and the loop goes on to the
                // next file.
                result.Errors.Add(name + ": " + error.Message);
            }
        }
        return result;
    }

    /// <summary>
    /// Throws IOException for a relative path, for a volume root once the trailing separator is
    /// trimmed, or for a path with a reparse point anywhere on its chain. Otherwise it returns the
    /// full path with no trailing separator.
    /// </summary>
    internal static string ValidateRoot(string path)
    {
        if (!Path.IsPathFullyQualified(path))
            throw new IOException("Loader base directory must be absolute.");
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (full == Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full)!))
            throw new IOException("Refusing filesystem-root log maintenance.");
        RejectLinks(full);
        return full;
    }

    /// <summary>
    /// Walks from the full path up through each parent until GetDirectoryName returns null past the
    /// root, throwing at the first entry that has the ReparsePoint attribute. A missing entry makes
    /// GetAttributes throw, and Clean handles that per file.
    /// </summary>
    internal static void RejectLinks(string path)
    {
        for (string? current = Path.GetFullPath(path); current != null;
            current = Path.GetDirectoryName(current))
        {
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Refusing linked log/configuration path: " + current);
        }
    }
}

/// <summary>Rate-limits log maintenance without the negative Environment.TickCount wrap during long uptime.</summary>
internal sealed class LogCleanupSchedule
{
    /// <summary>
    /// Starts at zero, so the first call with any non-negative elapsed time begins a run.
    /// </summary>
    private TimeSpan _next;

    /// <summary>
    /// On success the next allowed time becomes this elapsed value plus one hour; e.g. a run at
    /// 0:00:05 refuses every call until 1:00:05.
    /// </summary>
    internal bool TryBegin(TimeSpan elapsed)
    {
        if (elapsed < _next)
            return false;
        _next = elapsed + TimeSpan.FromHours(1);
        return true;
    }
}

/// <summary>Runs the disk query away from the Unity frame and surfaces only a short issue notice.</summary>
internal static class LogMaintenanceHandler
{
    /// <summary>
    /// Measures time since Initialize; Update does nothing until it is running, and nothing after
    /// Stop halts it.
    /// </summary>
    private static readonly Stopwatch Clock = new();
    private static LogCleanupSchedule _schedule = new();
    private static string _baseDirectory = "";
    /// <summary>
    /// The run in flight or just finished; it is cleared once its outcome has been logged, and only
    /// then can the next run start.
    /// </summary>
    private static Task<LogFileRetention.Result>? _cleanup;
    /// <summary>
    /// _noticePending is set by Report; _noticeSpoken makes sure the notice is voiced at most once
    /// per process.
    /// </summary>
    private static bool _stopped, _noticePending, _noticeSpoken;
    private const int SwHide = 0;

    [DllImport("kernel32.dll")]
    private static extern nint GetConsoleWindow();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetConsoleProcessList([Out] uint[] ids, uint capacity);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint window, int command);

    /// <summary>
    /// Starts the cleanup clock for the loader's base directory. The loader's own console window is
    /// hidden and kept hidden through UserData/Loader.cfg; a failure is only reported.
    /// </summary>
    internal static void Initialize()
    {
        _baseDirectory = MelonEnvironment.MelonBaseDirectory;
        try
        {
            // A console shared with other processes belongs to the terminal that started the game,
            // so only a console of this process alone is hidden.
            nint window = GetConsoleWindow();
            // Asking for at most two process ids is enough to tell whether another process shares
            // the console; a count of 1 means this process is alone on it.
            if (window != 0 && GetConsoleProcessList(new uint[2], 2) == 1)
            {
                if (IsWindowVisible(window))
                    ShowWindow(window, SwHide);
                // Persisted only when this process owns the console, so a console shared with a
                // terminal is neither hidden nor saved.
                LoaderConsoleSettings.Persist(_baseDirectory);
            }
        }
        catch (Exception error)
        {
            // A failure here only sets the notice flag; the clock still starts below.
            Report("Loader console could not be hidden", error);
        }
        Clock.Start();
    }

    /// <summary>
    /// Called every frame. While a run is pending it returns at once. A finished run is logged
    /// once, either as a fault or as its counts, and a new run starts when the hourly schedule
    /// allows, so the first run starts on the first Update after Initialize.
    /// </summary>
    internal static void Update()
    {
        if (_stopped || !Clock.IsRunning)
            return;
        if (_cleanup != null)
        {
            if (!_cleanup.IsCompleted)
                return;
            if (_cleanup.IsFaulted)
                Report("Old-log cleanup failed", _cleanup.Exception!);
            else if (!_cleanup.IsCanceled)
            {
                LogFileRetention.Result result = _cleanup.Result;
                DebugLogger.Log(LogCategory.Handler, "LogMaintenance",
                    $"Deleted={result.Deleted};inUse={result.InUse};errors={result.Errors.Count}");
                if (result.Errors.Count != 0)
                    Report("Some old logs could not be removed",
                        new IOException(string.Join("; ", result.Errors)));
            }
            _cleanup = null;
        }
        if (_schedule.TryBegin(Clock.Elapsed))
        {
            string root = _baseDirectory;
            // The base directory is copied into a local before Task.Run captures it.
            _cleanup = Task.Run(() => LogFileRetention.Clean(root, DateTime.UtcNow));
        }
    }

    /// <summary>
    /// Does nothing unless Report has set the pending flag; once the notice has been spoken, later
    /// reports are only logged.
    /// </summary>
    internal static void AnnounceStartupIssue()
    {
        if (!_noticePending || _noticeSpoken)
            return;
        _noticePending = false;
        _noticeSpoken = true;
        ScreenReader.SayQueued(Loc.Get("log_maintenance_failed"));
    }

    internal static void Stop()
    {
        _stopped = true;
        Clock.Stop();
        // If a run still in flight later faults, its exception is read so it is not left
        // unobserved after polling has stopped.
        _cleanup?.ContinueWith(
            task => { _ = task.Exception; },
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
            TaskContinuationOptions.ExecuteSynchronously);
    }

    /// <summary>
    /// Logs the full error and leaves speech to AnnounceStartupIssue, which voices only a short
    /// localized line.
    /// </summary>
    private static void Report(string message, Exception error)
    {
        DebugLogger.Error(message, error);
        _noticePending = true;
    }
}
