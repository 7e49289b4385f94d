/*
 * Searches for folders of Steam app 1111460 and returns them as a sorted list of display strings.
 * Find reads the uninstall entry and Steam's install paths from the registry. It hands each Steam
 * root to FindInSteamRoot, which reads library lists and app manifests, and it finally tries the
 * installer's own folder. Every candidate goes through AddGame into one shared set. Each source
 * runs inside Inspect, so a failing source becomes a line in Warnings instead of ending the
 * search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Win32;

namespace BunnyEShopAccess.Setup
{
    internal sealed class SteamDiscovery
    {
        /// <summary>
        /// Holds one entry per failed source, written as the source, a full-width colon and the
        /// exception message; Find never clears it, so repeated calls keep appending.
        /// </summary>
        internal readonly List<string> Warnings = new List<string>();

        internal List<string> Find()
        {
            // Both sets compare with SafeFiles.Comparer and store SafeFiles.Root forms, so a
            // folder reached through both the registry and a library list is kept once.
            HashSet<string> games = new HashSet<string>(SafeFiles.Comparer);
            HashSet<string> steamRoots = new HashSet<string>(SafeFiles.Comparer);
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                // At most four registry passes, one for each hive and view; on a 32-bit system the
                // 64-bit view is skipped, which leaves two.
                if (view == RegistryView.Registry64 && !Environment.Is64BitOperatingSystem) continue;
                Action read = () =>
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                    {
                        using (RegistryKey app = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 1111460"))
                            if (app != null) AddGame(games, app.GetValue("InstallLocation") as string);
                        using (RegistryKey steam = baseKey.OpenSubKey(@"Software\Valve\Steam"))
                        {
                            // This returns from the lambda only, and the uninstall entry for this
                            // hive and view has already been read by then.
                            if (steam == null) return;
                            foreach (string name in new[] { "SteamPath", "InstallPath" })
                            {
                                string path = steam.GetValue(name) as string;
                                if (!string.IsNullOrWhiteSpace(path)) steamRoots.Add(SafeFiles.Root(path));
                            }
                            string exe = steam.GetValue("SteamExe") as string;
                            if (!string.IsNullOrWhiteSpace(exe)) steamRoots.Add(SafeFiles.Root(Path.GetDirectoryName(exe)));
                        }
                    }
                };
                Inspect("Steam 注册表", read);
            }
            // Each root gets its own Inspect, so an error in one root's files does not stop the
            // search of the other roots.
            foreach (string steamRoot in steamRoots)
            {
                Inspect(steamRoot, () => FindInSteamRoot(steamRoot, games));
            }
            Inspect("安装程序所在目录", () => AddGame(games, AppDomain.CurrentDomain.BaseDirectory));
            // Display is applied after deduplication, and the display strings are then sorted with
            // the same comparer.
            return games.Select(SafeFiles.Display).OrderBy(s => s, SafeFiles.Comparer).ToList();
        }

        internal void FindInSteamRoot(string steamRoot, HashSet<string> games)
        {
            // The Steam root is itself a library, so it is searched even when neither
            // libraryfolders.vdf exists or parses.
            HashSet<string> libraries = new HashSet<string>(SafeFiles.Comparer) { SafeFiles.Root(steamRoot) };
            foreach (string file in new[] {
                SafeFiles.Under(steamRoot, @"steamapps\libraryfolders.vdf"),
                SafeFiles.Under(steamRoot, @"config\libraryfolders.vdf") })
            {
                if (!File.Exists(file)) continue;
                Inspect(file, () =>
                {
                    // A parse error or a missing libraryfolders object becomes a warning that
                    // names this file; libraries already added are kept.
                    Vdf root = Vdf.Parse(File.ReadAllText(file, System.Text.Encoding.UTF8)).Object("libraryfolders");
                    if (root == null) throw new InvalidDataException("Steam 游戏库配置缺少 libraryfolders。");
                    foreach (KeyValuePair<string, object> pair in root.Values)
                    {
                        // Only numbered entries are libraries. Each value is either a path string
                        // or an object whose path entry holds the path.
                        if (!int.TryParse(pair.Key, out _)) continue;
                        Vdf group = pair.Value as Vdf;
                        string candidatePath = group == null ? pair.Value as string : group.String("path");
                        if (!string.IsNullOrWhiteSpace(candidatePath)) libraries.Add(SafeFiles.Root(candidatePath));
                    }
                });
            }
            foreach (string library in libraries)
            {
                Inspect(library, () =>
                {
                    string manifest = SafeFiles.Under(library, @"steamapps\appmanifest_1111460.acf");
                    if (!File.Exists(manifest)) return;
                    Vdf state = Vdf.Parse(File.ReadAllText(manifest, System.Text.Encoding.UTF8)).Object("AppState");
                    // A manifest whose AppState lacks appid 1111460 is skipped without a warning.
                    if (state == null || state.String("appid") != "1111460") return;
                    string relative = SafeFiles.Relative(state.String("installdir"));
                    // For an installdir of X, the candidate is library\steamapps\common\X, which
                    // AddGame still checks before keeping it.
                    AddGame(games, SafeFiles.Under(library, @"steamapps\common\" + relative));
                });
            }
        }

        private static void AddGame(HashSet<string> paths, string candidate)
        {
            // A candidate is kept only if it is nonblank, exists as a directory and passes
            // SafeFiles.IsGame.
            if (!string.IsNullOrWhiteSpace(candidate) && Directory.Exists(candidate) && SafeFiles.IsGame(candidate))
                paths.Add(SafeFiles.Root(candidate));
        }

        private void Inspect(string source, Action read)
        {
            // Only these five exception types become warnings; any other exception leaves Inspect
            // and ends Find.
            try { read(); }
            catch (InvalidDataException e) { Warnings.Add(source + "：" + e.Message); }
            catch (IOException e) { Warnings.Add(source + "：" + e.Message); }
            catch (UnauthorizedAccessException e) { Warnings.Add(source + "：" + e.Message); }
            catch (SecurityException e) { Warnings.Add(source + "：" + e.Message); }
            catch (ArgumentException e) { Warnings.Add(source + "：" + e.Message); }
        }
    }
}
