/*
 * Exercises the installer engine against a game folder that each test builds from scratch. The
 * folder is a temporary directory holding only the game exe and its data folder, and it is deleted
 * on dispose. Engine builds an in-memory payload with a SHA-256 manifest, so a test can change the
 * mod text, add a legacy entry or damage the data. The tests cover install, update, conflicts,
 * rollback, uninstall, receipts, Steam discovery, numbered folder choice and the built setup
 * running under Mono.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace BunnyEShopAccess.Setup.Tests;

public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so no two tests ever share this folder.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("bunny-game-").FullName;

    public InstallerTests() { Write("Bunny eShop.exe"); Directory.CreateDirectory(At("Bunny eShop_Data")); }
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Backslashes become '/' so the Windows-style relative paths used throughout still resolve
    /// where '/' is the separator.
    /// </summary>
    string At(string relative) => Path.Combine(_root, relative.Replace('\\', '/'));
    void Write(string relative, string text = "x") { Directory.CreateDirectory(Path.GetDirectoryName(At(relative))); File.WriteAllText(At(relative), text); }
    string[] Receipt => File.ReadAllLines(At(Payload.Receipt));
    /// <summary>
    /// Names are sorted ordinally, so assertions can compare against fixed arrays.
    /// </summary>
    string[] Entries(string relative = "") => Directory.GetFileSystemEntries(At(relative)).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();

    /// <summary>The mod and one shared reader library, with a manifest as the build writes it.</summary>
    static InstallerEngine Engine(string mod = "mod v1", string legacy = null, bool damaged = false)
    {
        var files = new Dictionary<string, byte[]> { [@"Mods\BunnyEShopAccess.dll"] = Encoding.UTF8.GetBytes(mod), ["Tolk.dll"] = Encoding.UTF8.GetBytes("reader") };
        // Each manifest line is the uppercase hex SHA-256 of a file, a space and its relative
        // path. A legacy name is added as a final line that starts with "- ".
        string manifest = string.Join("\n", files.Select(f => Convert.ToHexString(SHA256.HashData(f.Value)) + " " + f.Key)) + (legacy == null ? "" : "\n- " + legacy);
        // The manifest name returns the manifest. Any other name has its "payload/" prefix
        // stripped and '/' turned into '\' for the lookup, and an unknown name gives null. When
        // damaged is set, the data is replaced by one byte, so it can no longer match its manifest
        // hash.
        return new InstallerEngine(new Payload(name => name == Payload.Manifest ? new MemoryStream(Encoding.UTF8.GetBytes(manifest))
            : files.TryGetValue(name["payload/".Length..].Replace('/', '\\'), out var data) ? new MemoryStream(damaged ? new byte[1] : data) : null), _ => { });
    }

    [Fact]
    public void InstallPutsTheFilesAndTheReceiptIntoAFreshGameFolder()
    {
        Assert.Equal(Text.Installed, Engine().Install(_root));
        Assert.Equal("mod v1", File.ReadAllText(At(@"Mods\BunnyEShopAccess.dll")));
        Assert.Equal(new[] { @"Mods\BunnyEShopAccess.dll", "Tolk.dll" }, Receipt);
        // A fresh install also leaves a UserData folder beside the installed files.
        Assert.Equal(new[] { "Bunny eShop.exe", "Bunny eShop_Data", "Mods", "Tolk.dll", "UserData" }, Entries());
    }

    [Fact]
    public void SecondInstallUpdatesAndRecordsLegacyFilesStillThere()
    {
        Engine().Install(_root);
        Write("OldReader.dll");
        // The manifest names OldReader.dll as legacy, and because that file exists it is expected
        // in the receipt.
        Engine("mod v2", legacy: "OldReader.dll").Install(_root);
        Assert.Equal("mod v2", File.ReadAllText(At(@"Mods\BunnyEShopAccess.dll")));
        Assert.Contains("OldReader.dll", Receipt);
    }

    [Fact]
    public void DifferingSharedComponentStopsTheInstall()
    {
        // An existing Tolk.dll whose content differs from the payload's "reader" must abort the
        // install before anything counts as installed.
        Write("Tolk.dll", "another reader");
        Assert.Equal(Text.SharedConflict, Assert.Throws<IOException>(() => Engine().Install(_root)).Message);
        Assert.False(InstallerEngine.IsInstalled(_root));
    }

    [Fact]
    public void FailedMoveRollsBackAndDamagedPayloadChangesNothing()
    {
        // Here Tolk.dll matches the payload, so the only failure is the one injected below.
        Write("Tolk.dll", "reader");
        var engine = Engine();
        // Throwing on the second move simulates a failure partway through. The expected message is
        // RollbackDone followed by the original error text.
        engine.AfterMove = count => { if (count == 2) throw new IOException("disk full"); };
        Assert.Equal(Text.RollbackDone + "disk full", Assert.Throws<IOException>(() => engine.Install(_root)).Message);
        Assert.Equal(Text.PackageError, Assert.Throws<IOException>(() => Engine(damaged: true).Install(_root)).Message);
        // After the rollback and the damaged-payload attempt, the folder holds exactly what it
        // held before either install.
        Assert.Equal(new[] { "Bunny eShop.exe", "Bunny eShop_Data", "Tolk.dll" }, Entries());
    }

    [Fact]
    public void UninstallAloneRemovesTheModItsLogsCachesAndWhatTheReceiptLists()
    {
        Engine().Install(_root);
        // Adds loader logs, an assembly cache, a file to be listed in the receipt and a Plugins
        // folder that holds only an anchor file.
        foreach (var file in new[] { @"MelonLoader\Latest.log", @"MelonLoader\Logs\old.log", @"MelonLoader\Il2CppAssemblies\Game.dll", "Listed.dll", @"Plugins\.empty-directory-anchor" }) Write(file);
        File.AppendAllLines(At(Payload.Receipt), new[] { "Listed.dll" });
        Assert.Equal(Text.Uninstalled, Engine().Uninstall(_root));
        // Everything that was written is gone except the Plugins folder.
        Assert.Equal(new[] { "Bunny eShop.exe", "Bunny eShop_Data", "Plugins" }, Entries());
        // A second uninstall finds nothing left and reports NotInstalled.
        Assert.Equal(Text.NotInstalled, Engine().Uninstall(_root));
    }

    [Fact]
    public void UninstallBesideAnotherModRemovesOnlyItsOwnFiles()
    {
        Engine().Install(_root);
        Write(@"Mods\Other.dll");
        // Another mod still in Mods turns the result into Shared. Only this mod's dll leaves Mods,
        // and Tolk.dll stays.
        Assert.Equal(Text.Shared, Engine().Uninstall(_root));
        Assert.Equal(new[] { "Other.dll" }, Entries("Mods"));
        Assert.True(File.Exists(At("Tolk.dll")));
        Assert.False(InstallerEngine.IsInstalled(_root));
    }

    [Fact]
    public void LeftoverTransactionFolderAndUnsafeReceiptPathStopChanges()
    {
        Engine().Install(_root);
        // A receipt entry that climbs above the game folder must stop the uninstall.
        File.AppendAllLines(At(Payload.Receipt), new[] { @"..\outside.txt" });
        Assert.StartsWith(Text.UnsafePath, Assert.Throws<IOException>(() => Engine().Uninstall(_root)).Message);
        // A leftover transaction folder must block a new install.
        Directory.CreateDirectory(At(".BunnyEShopAccess-setup-old"));
        Assert.StartsWith(Text.Recovery, Assert.Throws<IOException>(() => Engine().Install(_root)).Message);
    }

    [Fact]
    public void UninstallCleansOnlyOldSaveBackupsNamedForTheirSlot()
    {
        // The backup folder names slot 03. The files 3.nvlsav and nvlmaker_save3.jpg are removed,
        // while 03.nvlsav is expected to remain.
        const string folder = @"UserData\DeletedSaveBackups\20240101-120000-slot03-0123456789abcdef0123456789abcdef\";
        foreach (var file in new[] { "3.nvlsav", "nvlmaker_save3.jpg", "03.nvlsav" }) Write(folder + file);
        Assert.Equal(Text.BackupsCleaned, Engine().Uninstall(_root));
        Assert.Equal(new[] { "03.nvlsav" }, Entries(folder));
    }

    [Fact]
    public void SteamLibrariesAreReadFromLibraryFoldersAndTheAppManifest()
    {
        // The steamapps libraryfolders.vdf points to a second library. The copy under config is
        // cut off after its opening brace.
        Write(@"steam\steamapps\libraryfolders.vdf", "\"libraryfolders\" { \"1\" { \"path\" \"" + At("library") + "\" } }");
        Write(@"steam\config\libraryfolders.vdf", "\"libraryfolders\" {");
        // The app manifest declares appid 1111460 and the install directory name that is used
        // under common.
        Write(@"library\steamapps\appmanifest_1111460.acf", "\"AppState\" { \"appid\" \"1111460\" \"installdir\" \"Bunny eShop\" }");
        Write(@"library\steamapps\common\Bunny eShop\Bunny eShop.exe");
        Directory.CreateDirectory(At(@"library\steamapps\common\Bunny eShop\Bunny eShop_Data"));
        var discovery = new SteamDiscovery();
        var games = new HashSet<string>(SafeFiles.Comparer);
        discovery.FindInSteamRoot(At("steam"), games);
        // The one result is the library's game folder, in the form SafeFiles.Root gives it.
        Assert.Equal(new[] { SafeFiles.Root(At(@"library\steamapps\common\Bunny eShop")) }, games);
        // Exactly one warning is expected from this layout.
        Assert.Single(discovery.Warnings);
    }

    [Fact]
    public void NumberedFolderChoiceAsksAgainAfterAWrongAnswer()
    {
        // "9" matches neither of the two listed folders, so the selection must ask again, and "2"
        // then picks _root.
        var answers = new Queue<string>(new[] { "9", "2" });
        var output = new List<string>();
        var selection = new DirectorySelection(() => null, answers.Dequeue, output.Add);
        Assert.Equal(SafeFiles.Display(_root), selection.Select(null, new[] { At("elsewhere"), _root }));
        Assert.Contains(Text.InvalidDirectoryChoice, output);
    }

    [Fact]
    public void BuiltInstallerRunsUnderMonoInstallsItsPayloadAndExits()
    {
        // The Mono config path and the built setup exe path come from assembly metadata attributes
        // under the keys MonoConfig and SetupExe.
        string Setting(string key) => typeof(InstallerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
        var start = new ProcessStartInfo("mono", new[] { "--config", Setting("MonoConfig"), Setting("SetupExe"), _root }) { RedirectStandardInput = true, RedirectStandardOutput = true };
        // MONO_IOMAP lets Mono map Windows-style paths, and LANG sets a UTF-8 locale for the
        // console text.
        start.Environment["MONO_IOMAP"] = "all";
        start.Environment["LANG"] = "C.UTF-8";
        using var process = Process.Start(start);
        // Closing stdin after these answers makes any further read see end of input, so the
        // process can finish.
        process.StandardInput.Write("1\n\n4\n");
        process.StandardInput.Close();
        // Standard output is read to its end before WaitForExit, so a full output pipe cannot
        // stall the child.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Contains(Text.Installed, output);
        Assert.Contains(Text.EnteredChoice + "4", output);
        Assert.Contains(@"Mods\BunnyEShopAccess.dll", Receipt);
    }
}
