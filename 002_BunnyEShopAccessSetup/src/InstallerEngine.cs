/*
 * Lets the user pick a game folder from the console and then installs or removes the mod's files
 * there as one reversible batch of file moves. DirectorySelection reads menu answers and shell
 * folder-dialog picks, and keeps only folders that SafeFiles accepts as the game. InstallerEngine
 * works in a fixed order: it validates the root, builds a list of relative target paths, and
 * preflights them. It then runs Execute, which moves each file through a transaction folder under
 * the game root. A transaction folder left behind by an earlier run blocks every later install or
 * uninstall until it is dealt with.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text;

namespace BunnyEShopAccess.Setup {
  /// <summary>
  /// Collects a short menu answer key by key, with at most 8 printable characters.
  /// </summary>
  static class MenuChoiceInput {
    /// <summary>
    /// Returns the buffered text when Enter is pressed. Backspace removes the last character, and
    /// both edits echo the whole buffer through showInput.
    /// </summary>
    internal static string Read(Func<ConsoleKeyInfo> readKey, Action<string> showInput) {
      var result = new StringBuilder(); while (true) { var key = readKey(); if (key.Key == ConsoleKey.Enter) return result.ToString();
        if (key.Key == ConsoleKey.Backspace) { if (result.Length > 0) result.Length--; showInput(result.ToString()); continue; }
        if (char.IsControl(key.KeyChar) || result.Length >= 8) continue; result.Append(key.KeyChar); showInput(result.ToString()); }
    } }
  static partial class FolderPicker {
    /// <summary>
    /// Its handle is used as the owner window of the folder dialog.
    /// </summary>
    [DllImport("kernel32.dll")] static extern IntPtr GetConsoleWindow();
    /// <summary>
    /// COM dispatches by slot position, so these methods must keep their declared order. Only the
    /// slots up to GetResult are declared, which is enough because nothing later is called.
    /// </summary>
    [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFileOpenDialog { [PreserveSig] int Show(IntPtr owner); void SetFileTypes(uint count, IntPtr types); void SetFileTypeIndex(uint index); void GetFileTypeIndex(out uint index);
      void Advise(IntPtr events, out uint cookie); void Unadvise(uint cookie); void SetOptions(uint options); void GetOptions(out uint options); void SetDefaultFolder(IShellItem item);
      void SetFolder(IShellItem item); void GetFolder(out IShellItem item); void GetCurrentSelection(out IShellItem item); void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
      void GetFileName(out IntPtr name); void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title); void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
      void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label); void GetResult(out IShellItem item); }
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItem { void BindToHandler(IntPtr context, ref Guid handler, ref Guid iid, out IntPtr result); void GetParent(out IShellItem item);
      void GetDisplayName(uint nameType, out IntPtr name); void GetAttributes(uint mask, out uint attributes); void Compare(IShellItem other, uint hint, out int order); }
    /// <summary>
    /// Shows the shell dialog for choosing a folder and returns the chosen path, or null when the
    /// user cancels.
    /// </summary>
    internal static string Choose() {
      var dialog = (IFileOpenDialog)new FileOpenDialog();
      // The extra flags are ORed onto the options the dialog already has, so its defaults are
      // kept.
      try { uint options; dialog.GetOptions(out options); dialog.SetOptions(options | 0x20 | 0x40 | 0x800 | 0x02000000);
        dialog.SetTitle(Text.ChooseFolder); dialog.SetOkButtonLabel("选择此文件夹");
        // Only this one HRESULT is turned into a null result. Marshal.ThrowExceptionForHR raises
        // every other failure code as an exception.
        var result = dialog.Show(GetConsoleWindow()); if (result == unchecked((int)0x800704C7)) return null;
        Marshal.ThrowExceptionForHR(result); IShellItem item; dialog.GetResult(out item); IntPtr pathPointer;
        // GetDisplayName hands back a COM-allocated string, so it is copied into a managed string
        // and then freed in the finally block.
        try { item.GetDisplayName(0x80058000, out pathPointer); try { return Marshal.PtrToStringUni(pathPointer); } finally { Marshal.FreeCoTaskMem(pathPointer); } }
        finally { Marshal.ReleaseComObject(item); }
      } finally { Marshal.ReleaseComObject(dialog); }
    }
  }
  /// <summary>
  /// The browse, input and output delegates are injected, so the selection flow runs without a real
  /// console or dialog.
  /// </summary>
  sealed class DirectorySelection {
    readonly Func<string> _browse;
    readonly Func<string> _readLine;
    readonly Action<string> _writeLine;
    internal DirectorySelection(Func<string> browse,Func<string> readLine,Action<string> writeLine){_browse=browse;_readLine=readLine;_writeLine=writeLine;}
    /// <summary>
    /// Returns a validated, display-form game root or null. An explicit folder takes precedence
    /// over the discovered ones, and a single discovered folder is offered without showing a menu.
    /// </summary>
    internal string Select(string explicitDirectory,IList<string> discovered){
      if(explicitDirectory!=null) return ConfirmOrBrowse(explicitDirectory); if(discovered.Count==1) return ConfirmOrBrowse(discovered[0]);
      // Items are numbered from 1, while 0 means browse. For example, with two folders the answer
      // "2" selects discovered[1], and "3" prints the invalid-choice message and asks again.
      if(discovered.Count>1){ _writeLine(Text.MultipleGames); for(int i=0;i<discovered.Count;i++)_writeLine((i+1)+"："+discovered[i]);
        while(true){ var answer=_readLine(); if(answer==null || answer.Trim().Equals("q",StringComparison.OrdinalIgnoreCase)) return null; int choice;
        if(int.TryParse(answer,out choice) && 0<=choice && choice<=discovered.Count) return choice==0 ? Browse(Text.BrowsePrompt) : ConfirmOrBrowse(discovered[choice-1]);
        _writeLine(Text.InvalidDirectoryChoice); } } return Browse(Text.NotFound); }
    /// <summary>
    /// A cancelled or invalid pick leaves the current folder unchanged. After an invalid pick, the
    /// method waits for one input line so the user can read the message.
    /// </summary>
    internal string Change(string current){
      string selected=_browse();if(selected==null)return current;string error;string candidate=Validate(selected,out error);if(candidate!=null)return candidate;
      _writeLine(Text.ChangeNotGame);_readLine();return current;}
    string ConfirmOrBrowse(string candidate){ string reason; string valid=Validate(candidate,out reason); return valid ?? Browse(reason); }
    /// <summary>
    /// "4" or the end of input leaves with null. Any other non-empty text only repeats the hint,
    /// and only an empty line opens the picker.
    /// </summary>
    string Browse(string prompt){ _writeLine(prompt); while(true){ var answer=_readLine(); if(answer==null || answer.Trim()=="4") return null; if(answer.Trim().Length!=0){ _writeLine(Text.PressEnterToBrowse); continue;}
      string candidate = _browse(); if(candidate==null){ _writeLine(Text.Cancelled); _writeLine(Text.BrowsePrompt); continue;} string reason; string valid=Validate(candidate,out reason);
      if(valid!=null) return valid; _writeLine(reason); } }
    /// <summary>
    /// Turns the listed file-system and argument exceptions into a null result, adding the
    /// exception message to the not-a-game reason. Other exception types propagate to the caller.
    /// </summary>
    static string Validate(string candidate,out string reason){ reason=Text.NotGame; try { return SafeFiles.IsGame(candidate)?SafeFiles.Display(SafeFiles.Root(candidate)):null; }
      catch(IOException e){reason=reason+" "+e.Message;} catch(UnauthorizedAccessException e){reason=reason+" "+e.Message;} catch(System.Security.SecurityException e){reason=reason+" "+e.Message;}
      catch(ArgumentException e){reason=reason+" "+e.Message;} return null; }
  }
  /// <summary>
  /// Holds the payload and the idle check that is run before files are moved. Install and Uninstall
  /// are its two entry points.
  /// </summary>
  sealed class InstallerEngine {
    const string SaveBackupRoot = @"UserData\DeletedSaveBackups";
    /// <summary>
    /// Matches a folder of 8 digits, 6 digits, "slot" with one or two digits, and 32 hex
    /// characters.
    /// </summary>
    static readonly Regex LegacyBackupFolder = new Regex(@"^\d{8}-\d{6}-slot(?<slot>\d{1,2})-[0-9a-f]{32}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// These generated folders are cleared only when no other mods are present.
    /// </summary>
    static readonly string[] CacheDirectories = new[] {
      @"MelonLoader\Il2CppAssemblies",@"MelonLoader\Dependencies\Il2CppAssemblyGenerator\Cpp2IL",@"MelonLoader\Dependencies\Il2CppAssemblyGenerator\Il2CppInterop",@"MelonLoader\Dependencies\Il2CppAssemblyGenerator\UnityDependencies" };
    readonly Payload _payload;
    readonly Action<string> _ensureIdle;
    /// <summary>
    /// Called after each processed target with the number of targets handled so far, starting from
    /// 1.
    /// </summary>
    internal Action<int> AfterMove { get; set; }
    internal InstallerEngine(Payload payload,Action<string> ensureIdle){_payload=payload;_ensureIdle=ensureIdle;}
    /// <summary>
    /// Treats a matching process whose executable path cannot be read as running too, so the only
    /// result is no exception or an IOException with the running message.
    /// </summary>
    internal static void EnsureGameExited(string root){
      foreach(Process process in Process.GetProcessesByName("Bunny eShop")) using(process) try { if(!process.HasExited && SafeFiles.Comparer.Equals(SafeFiles.Root(Path.GetDirectoryName(process.MainModule.FileName)),root)) throw new IOException(Text.Running); }
        catch(System.ComponentModel.Win32Exception){ throw new IOException(Text.Running); }
        catch(InvalidOperationException){ throw new IOException(Text.Running); } }
    /// <summary>
    /// If the mod is already installed, legacy files that still exist are added to the receipt so a
    /// later uninstall can find them.
    /// </summary>
    internal string Install(string candidate){ string root=Validate(candidate); bool installed=IsInstalled(root); bool externalTargets=OtherMods(root); var receipt=_payload.ReadReceipt(root);
      if(installed) foreach(string legacy in _payload.LegacyFiles) if(File.Exists(SafeFiles.Under(root,legacy))) receipt.Add(legacy);
      // When other mods are present or this mod is not installed, an existing shared file whose
      // hash differs from the payload's is refused instead of being overwritten.
      if(externalTargets || !installed) foreach(var target in _payload.Files) if(!Personal(target.Key)){ string current=SafeFiles.Under(root,target.Key);
        if(File.Exists(current) && !SafeFiles.Comparer.Equals(SafeFiles.Hash(current),target.Value)) throw new IOException(Text.SharedConflict); }
      // The receipt is written to the stage with the old entries plus every payload file, and it
      // is installed alongside them.
      string[] targets=_payload.Files.Keys.Concat(new[]{Payload.Receipt}).ToArray(); SafeFiles.Preflight(root,targets);
      string transaction=NewTransaction(root); string stage=Path.Combine(transaction,"stage"); Directory.CreateDirectory(stage);
      // The idle check runs again right before the moves. If a failure happens before Execute has
      // created "backup", the transaction is deleted here. After that point, Execute either has
      // already removed it or has left it in place for recovery.
      try { _payload.Extract(stage); _payload.WriteReceipt(stage,receipt.Concat(_payload.Files.Keys)); _ensureIdle(root); Execute(root,transaction,targets,stage); }
      catch(Exception error) { if(Directory.Exists(transaction) && !Directory.Exists(Path.Combine(transaction,"backup"))) SafeFiles.RemovePrivateTree(root,transaction); throw new IOException(error.Message,error); }
      return Text.Installed; }
    /// <summary>
    /// Runs even when the mod is not installed, as long as legacy save backups remain, and then
    /// removes only those backups.
    /// </summary>
    internal string Uninstall(string candidate){ string root=Validate(candidate); bool installed=IsInstalled(root); var oldBackups=LegacySaveBackups(root); if(!installed && oldBackups.Count==0) return Text.NotInstalled;
      bool otherMods=installed && OtherMods(root); var targets=new HashSet<string>(oldBackups,SafeFiles.Comparer);
      if(installed){ targets.UnionWith(_payload.Files.Keys); targets.UnionWith(_payload.LegacyFiles); targets.UnionWith(_payload.ReadReceipt(root)); targets.Add(Payload.Receipt);
        // With other mods present, only this mod's own files and the save backups are removed.
        // Otherwise logs, generated caches and the loader config are removed as well.
        if(otherMods) targets.RemoveWhere(path=>!Personal(path) && !oldBackups.Contains(path)); else { targets.Add(@"MelonLoader\Latest.log"); foreach(var log in SafeFiles.TreeFiles(root,@"MelonLoader\Logs")) if(log.EndsWith(".log",StringComparison.OrdinalIgnoreCase))targets.Add(log);
          foreach(var cache in CacheDirectories) targets.UnionWith(SafeFiles.TreeFiles(root,cache).Where(path=>!Payload.Protected(path))); targets.Add(@"MelonLoader\Dependencies\Il2CppAssemblyGenerator\Config.cfg");
          // The preferences file is removed only if it is empty or contains only whitespace.
          var preferences=SafeFiles.Under(root,@"UserData\MelonPreferences.cfg"); if(File.Exists(preferences)&&string.IsNullOrWhiteSpace(File.ReadAllText(preferences)))targets.Add(@"UserData\MelonPreferences.cfg"); } }
      // Protected paths are kept unless they are save backups, and paths with no file behind them
      // are dropped.
      targets.RemoveWhere(path=>Payload.Protected(path) && !oldBackups.Contains(path) || !File.Exists(SafeFiles.Under(root,path))); SafeFiles.Preflight(root,targets);
      // "version.dll" sorts first, the receipt last, and the rest alphabetically. With a null
      // stage, Execute only moves files into the backup, and deleting the transaction then deletes
      // them.
      string[] ordered=targets.OrderBy(p=>p=="version.dll" ? 0 : p==Payload.Receipt ? 2 : 1).ThenBy(p=>p).ToArray(); _ensureIdle(root); string transaction=NewTransaction(root); Execute(root,transaction,ordered,null); SafeFiles.Prune(root,ordered); SafeFiles.PruneEmptyOwnedTree(root,SaveBackupRoot);
      // Empty folders left behind are pruned, along with the anchor files in the shared folders.
      if(installed && !otherMods){ foreach(string directory in CacheDirectories.Concat(new[]{@"MelonLoader\Logs"})) SafeFiles.PruneEmptyOwnedTree(root,directory);
        SafeFiles.Prune(root,CacheDirectories.Concat(new[]{@"MelonLoader\Logs",@"Mods",@"Plugins",@"UserLibs"}).Select(p=>p+@"\.empty-directory-anchor")); }
      if(installed) return otherMods ? Text.Shared : Text.Uninstalled;
      return Text.BackupsCleaned; }
    /// <summary>
    /// Collects only files exactly one folder deep under the backup root.
    /// </summary>
    static HashSet<string> LegacySaveBackups(string root){ var result=new HashSet<string>(SafeFiles.Comparer); const string prefix=SaveBackupRoot+"\\";
      foreach(string path in SafeFiles.TreeFiles(root,SaveBackupRoot)) if(path.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)){ string[] parts=path.Substring(prefix.Length).Split('\\');
        // A folder whose slot reads "07" yields slot 7, so only "7.nvlsav" or "nvlmaker_save7.jpg"
        // match. "07.nvlsav" does not, and slots above 65 are skipped.
        if(parts.Length!=2)continue; var folder=LegacyBackupFolder.Match(parts[0]); int slot; if(!folder.Success)continue; if(!int.TryParse(folder.Groups["slot"].Value,out slot) || slot>65)continue;
        if(parts[1].Equals(slot+".nvlsav",StringComparison.OrdinalIgnoreCase)||parts[1].Equals("nvlmaker_save"+slot+".jpg",StringComparison.OrdinalIgnoreCase))result.Add(path); }
      return result; }
    /// <summary>
    /// Resolves the root, requires a game folder and an idle game, and refuses to continue while
    /// any transaction folder from an earlier run exists, naming the first one found.
    /// </summary>
    string Validate(string candidate){ string root=SafeFiles.Root(candidate); if(!SafeFiles.IsGame(root))throw new IOException(Text.NotGame);
      _ensureIdle(root); string[] leftovers=Directory.GetDirectories(root,".BunnyEShopAccess-setup-*",SearchOption.TopDirectoryOnly); if(leftovers.Length>0)throw new IOException(Text.Recovery+leftovers[0]); return root; }
    /// <summary>
    /// Either the mod DLL or the receipt counts as an installation.
    /// </summary>
    internal static bool IsInstalled(string root){return File.Exists(SafeFiles.Under(root,@"Mods\BunnyEShopAccess.dll"))||File.Exists(SafeFiles.Under(root,Payload.Receipt));}
    /// <summary>
    /// This mod's own files: its DLL and everything under its installer folder in UserData.
    /// </summary>
    static bool Personal(string path){return SafeFiles.Comparer.Equals(path,@"Mods\BunnyEShopAccess.dll")||path.StartsWith(@"UserData\BunnyEShopAccessInstaller\",StringComparison.OrdinalIgnoreCase);}
    /// <summary>
    /// Any entry in Mods, Plugins or UserLibs other than this mod's DLL and the folders' anchor files counts as another mod.
    /// </summary>
    static bool OtherMods(string root){ foreach(string directory in new[]{"Mods","Plugins","UserLibs"}){ string path=SafeFiles.Under(root,directory); if(Directory.Exists(path) && Directory.GetFileSystemEntries(path).Any(p=>!SafeFiles.Comparer.Equals(p,Path.Combine(root,@"Mods\BunnyEShopAccess.dll")) && Path.GetFileName(p)!=".empty-directory-anchor"))return true;} return false; }
    /// <summary>
    /// The name uses the same prefix that Validate searches for, with a 32-hex-digit GUID after it.
    /// </summary>
    static string NewTransaction(string root){ string directory=SafeFiles.Under(root,".BunnyEShopAccess-setup-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory); return directory; }
    /// <summary>
    /// Records how far one target got, so rollback undoes exactly the steps that were done.
    /// </summary>
    sealed class Change { internal string Relative; internal bool OriginalMoved; internal bool Installed; }
    /// <summary>
    /// Moves each original into a mirrored "backup" tree and, when a stage is given, moves the
    /// staged file into its place.
    /// </summary>
    void Execute(string root,string transaction,IEnumerable<string> targets,string stage){ var changes=new List<Change>(); string backupRoot=Path.Combine(transaction,"backup"); string[] selected=targets.ToArray();
      // targets.txt records the batch inside a transaction folder that may outlive a crash. Each
      // Change is added before its moves, so a step that failed partway is skipped correctly
      // during rollback.
      try { Directory.CreateDirectory(backupRoot); File.WriteAllLines(Path.Combine(transaction,"targets.txt"),selected); SafeFiles.Preflight(root,selected); foreach(string relative in selected){ string current=SafeFiles.Under(root,relative); string backup=SafeFiles.Under(backupRoot,relative); var change=new Change{Relative=relative}; changes.Add(change);
          if(File.Exists(current)){ Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Move(current,backup); change.OriginalMoved=true; }
          if(stage!=null){ Directory.CreateDirectory(Path.GetDirectoryName(current)); File.Move(SafeFiles.Under(stage,relative),current); change.Installed=true; } if(AfterMove!=null) AfterMove(changes.Count); } }
      catch(Exception error){ try { foreach(Change change in changes.AsEnumerable().Reverse()){ string current=SafeFiles.Under(root,change.Relative); if(change.Installed)File.Delete(current); if(change.OriginalMoved)File.Move(SafeFiles.Under(backupRoot,change.Relative),current); } SafeFiles.RemovePrivateTree(root,transaction); SafeFiles.Prune(root,selected); }
        catch(Exception recoveryError){ throw new IOException(Text.RollbackFailed+transaction+"\r\n"+error.Message+"\r\n"+recoveryError.Message,recoveryError); }
        // Undoes the steps in reverse order, deleting installed files and moving originals back.
        // If rollback itself fails, the transaction is kept and its path is put in the error.
        throw new IOException(Text.RollbackDone+error.Message,error); }
      // On success the backups are deleted with the transaction, so replaced or uninstalled files
      // are gone for good only here.
      try { SafeFiles.RemovePrivateTree(root,transaction); } catch(Exception error){ throw new IOException(Text.CleanupFailed+transaction+"\r\n"+error.Message,error); } }
  }
}
