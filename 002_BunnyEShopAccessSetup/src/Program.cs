using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace BunnyEShopAccess.Setup {
  static class Program {
    static FileStream _running;
    static void Main(string[] args) {
      Console.WriteLine(Text.Title); Console.WriteLine(Text.Author); Console.WriteLine(Text.Declaration); Console.WriteLine();
      // A folder given on the command line is the explicit one. Quitting the selection ends the installer.
      var selection = new DirectorySelection(FolderPicker.Choose, Console.ReadLine, Console.WriteLine); string root;
      try { var discovery = new SteamDiscovery(); var found = discovery.Find(); foreach (string warning in discovery.Warnings) Console.WriteLine(warning);
        root = selection.Select(args.Length > 0 ? args[0] : null, found); if (root != null) Console.WriteLine(root); }
      catch (Exception error) { Console.WriteLine(Describe(error)); return; }
      while (root != null) { Console.WriteLine(); Console.Write(Text.Menu); Console.Write(Text.MenuPrompt); string message;
        try { string choice = MenuChoiceInput.Read(ReadKey, input => Console.Write("\r" + Text.MenuPrompt + input + "  \r" + Text.MenuPrompt + input)); Console.WriteLine(); Console.WriteLine(Text.EnteredChoice + choice);
          switch (choice.Trim()) { case "1": message = Engine().Install(root); break; case "2": message = Engine().Uninstall(root); break;
            case "3": root = selection.Change(root); message = root; break; case "4": return; default: message = Text.InvalidChoice; break; } }
        catch (Exception error) { message = Describe(error); }
        // End of input ends the installer here as it does in the folder selection.
        Console.WriteLine(message); Console.WriteLine(Text.Return); if (Console.ReadLine() == null) return; }
    }
    /// <summary>
    /// Redirected input has no keys: it is read a character at a time, and its end counts as Enter.
    /// </summary>
    static ConsoleKeyInfo ReadKey() {
      if (!Console.IsInputRedirected) return Console.ReadKey(true); int next = Console.In.Read();
      return new ConsoleKeyInfo(next < 0 ? '\n' : (char)next, next < 0 || next == '\n' ? ConsoleKey.Enter : 0, false, false, false); }
    static InstallerEngine Engine() { return new InstallerEngine(new Payload(name => typeof(Program).Assembly.GetManifestResourceStream(name)), EnsureIdle); }
    static void EnsureIdle(string root) {
      // The machine-wide lock, a locked file in the temporary folder, is taken before the first change
      // and held until the installer exits, when the system drops it.
      if (_running == null) { var file = new FileStream(Path.Combine(Path.GetTempPath(), "BunnyEShopAccessSetup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
        try { file.Lock(0, 1); } catch (IOException) { file.Dispose(); throw new IOException(Text.Busy); } _running = file; }
      InstallerEngine.EnsureGameExited(root); }
    /// <summary>
    /// Install wraps a failure in an IOException with the same message, so the wrapper is looked
    /// through. The installer's own messages are plain IOExceptions (COR_E_IO); anything else is an
    /// error with its reason.
    /// </summary>
    static string Describe(Exception error) {
      while (error.InnerException != null && error.Message == error.InnerException.Message) error = error.InnerException;
      if (error is UnauthorizedAccessException) return Text.AccessDenied;
      return error.GetType() == typeof(IOException) && error.HResult == unchecked((int)0x80131620) ? error.Message : Text.Error + error.Message; }
  }
  static partial class FolderPicker {
    [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7"), ClassInterface(ClassInterfaceType.None)]
    class FileOpenDialog { }
  }
  static class SafeFiles {
    internal const string GameExecutable = "Bunny eShop.exe", GameData = "Bunny eShop_Data";
    /// <summary>
    /// Paths compare as Windows compares them: case-insensitively, with / and \ the same separator.
    /// </summary>
    internal static readonly StringComparer Comparer = new PathComparer();
    sealed class PathComparer : StringComparer { static string Key(string path) { return path == null ? null : path.Replace('/', '\\'); }
      public override int Compare(string x, string y) { return OrdinalIgnoreCase.Compare(Key(x), Key(y)); }
      public override bool Equals(string x, string y) { return OrdinalIgnoreCase.Equals(Key(x), Key(y)); }
      public override int GetHashCode(string path) { return OrdinalIgnoreCase.GetHashCode(Key(path)); } }
    /// <summary>
    /// The game folder holds the game's executable and its data folder.
    /// </summary>
    internal static bool IsGame(string candidate) { string root = Root(candidate); return File.Exists(Path.Combine(root, GameExecutable)) && Directory.Exists(Path.Combine(root, GameData)); }
    /// <summary>
    /// The full path ending in one separator, the form roots are compared and combined in. Display
    /// gives the form shown to the user, without the separator.
    /// </summary>
    internal static string Root(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar; }
    internal static string Display(string path) { string root = Root(path); return root.Length > Path.GetPathRoot(root).Length ? root.TrimEnd(Path.DirectorySeparatorChar) : root; }
    /// <summary>
    /// A relative path (written with backslashes) inside root. One that leaves the root, or passes
    /// through a link below it, is refused.
    /// </summary>
    internal static string Under(string root, string relative) { root = Root(root); string path = Path.GetFullPath(Path.Combine(root, relative.Replace('\\', Path.DirectorySeparatorChar)));
      if (!path.StartsWith(root, StringComparison.Ordinal)) throw new IOException(Text.UnsafePath + relative);
      for (string current = path; current.Length > root.Length; current = Path.GetDirectoryName(current))
        if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException(Text.UnsafePath + relative);
      return path; }
    /// <summary>
    /// A path read from a file, as a relative path with backslashes. A rooted path, an empty part
    /// or . and .. are refused.
    /// </summary>
    internal static string Relative(string path) { string[] parts = (path ?? "").Replace('/', '\\').Split('\\');
      if (parts.Any(part => part.Trim().Length == 0 || part == "." || part == ".." || part.IndexOf(':') >= 0)) throw new IOException(Text.UnsafePath + path); return string.Join("\\", parts); }
    static string Inside(string root, string path) { return path.Substring(Root(root).Length).Replace(Path.DirectorySeparatorChar, '\\'); }
    internal static string Hash(string path) { using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); }
    /// <summary>
    /// Checks every target before anything moves: each must lie safely under root, and one that
    /// exists must not be read-only.
    /// </summary>
    internal static void Preflight(string root, IEnumerable<string> targets) { foreach (string relative in targets) { string path = Under(root, relative);
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0) throw new IOException(Text.ReadOnly + path); } }
    internal static List<string> TreeFiles(string root, string relative) { string directory = Under(root, relative); var files = new List<string>();
      if (Directory.Exists(directory)) foreach (string path in Directory.GetFiles(directory, "*", SearchOption.AllDirectories)) files.Add(Inside(root, path)); return files; }
    /// <summary>
    /// Removes the folders of the given paths that are left empty, upwards, never the root.
    /// </summary>
    internal static void Prune(string root, IEnumerable<string> paths) { root = Root(root);
      foreach (string relative in paths) for (string directory = Path.GetDirectoryName(Under(root, relative)); directory.Length > root.Length && Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any(); directory = Path.GetDirectoryName(directory))
        Directory.Delete(directory); }
    /// <summary>
    /// Removes the empty folders of a tree the installer owns, deepest first, and the tree's own
    /// folder when it is left empty.
    /// </summary>
    internal static void PruneEmptyOwnedTree(string root, string relative) { string top = Under(root, relative); if (!Directory.Exists(top)) return;
      foreach (string directory in Directory.GetDirectories(top, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length).Concat(new[] { top }))
        if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory); }
    /// <summary>
    /// Deletes a folder of the installer's own (a transaction) under root, with all it holds.
    /// </summary>
    internal static void RemovePrivateTree(string root, string directory) { string path = Under(root, Inside(root, directory)); if (Directory.Exists(path)) Directory.Delete(path, true); }
  }
  /// <summary>
  /// The files the installer carries, embedded with a manifest ("payload.txt"): a line
  /// "SHA-256 relative path" for each carried file, stored as "payload/relative path", and a line
  /// "- relative path" for each file only an earlier version carried.
  /// </summary>
  sealed class Payload {
    internal const string Manifest = "payload.txt", Receipt = @"UserData\BunnyEShopAccessInstaller\files.txt";
    /// <summary>
    /// The game's own files and the old save backups, which only LegacySaveBackups may select.
    /// </summary>
    static readonly string[] ProtectedPaths = { SafeFiles.GameExecutable, SafeFiles.GameData, "GameAssembly.dll", "UnityPlayer.dll", "UnityCrashHandler64.exe", "baselib.dll", @"UserData\DeletedSaveBackups" };
    readonly Func<string, Stream> _open;
    internal readonly Dictionary<string, string> Files = new Dictionary<string, string>(SafeFiles.Comparer);
    internal readonly List<string> LegacyFiles = new List<string>();
    internal Payload(Func<string, Stream> open) { _open = open; string text;
      using (Stream stream = open(Manifest)) { if (stream == null) throw new IOException(Text.PackageError); using (var reader = new StreamReader(stream, Encoding.UTF8)) text = reader.ReadToEnd(); }
      foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) { int space = line.IndexOf(' '); string relative;
        try { relative = SafeFiles.Relative(space < 0 ? null : line.Substring(space + 1)); } catch (IOException) { throw new IOException(Text.PackageError); }
        string hash = line.Substring(0, Math.Max(space, 0));
        if (hash == "-") LegacyFiles.Add(relative); else if (hash.Length == 64 && hash.All(Uri.IsHexDigit) && !Files.ContainsKey(relative)) Files.Add(relative, hash); else throw new IOException(Text.PackageError); }
      if (Files.Count == 0) throw new IOException(Text.PackageError); }
    /// <summary>
    /// Writes every file under stage and hashes it there; a missing file or a differing hash stops.
    /// </summary>
    internal void Extract(string stage) { foreach (var file in Files) { string path = SafeFiles.Under(stage, file.Key); Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (Stream source = _open("payload/" + file.Key.Replace('\\', '/'))) { if (source == null) throw new IOException(Text.PackageError); using (var target = File.Create(path)) source.CopyTo(target); }
        if (!SafeFiles.Comparer.Equals(SafeFiles.Hash(path), file.Value)) throw new IOException(Text.PackageError); } }
    internal HashSet<string> ReadReceipt(string root) { var paths = new HashSet<string>(SafeFiles.Comparer); string file = SafeFiles.Under(root, Receipt);
      if (File.Exists(file)) foreach (string line in File.ReadAllLines(file, Encoding.UTF8)) if (line.Trim().Length > 0) paths.Add(SafeFiles.Relative(line.Trim())); return paths; }
    internal void WriteReceipt(string directory, IEnumerable<string> paths) { string file = SafeFiles.Under(directory, Receipt); Directory.CreateDirectory(Path.GetDirectoryName(file));
      File.WriteAllLines(file, paths.Distinct(SafeFiles.Comparer).OrderBy(path => path, SafeFiles.Comparer), new UTF8Encoding(false)); }
    internal static bool Protected(string path) { return ProtectedPaths.Any(p => SafeFiles.Comparer.Equals(path, p) || path.StartsWith(p + @"\", StringComparison.OrdinalIgnoreCase)); }
  }
}
