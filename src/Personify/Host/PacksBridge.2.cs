using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Personify.Editor;
using Personify.Project;

namespace Personify.Host
{
    /// <summary>
    /// Bridge calls for the Packs page: what this install has enabled, disabled and can import.
    /// Pure file plumbing - no game objects.
    /// </summary>
    internal static class PacksBridge
    {
        /// <summary>
        /// Everything the enabled packs root holds and everything the disabled root holds,
        /// one card per directory with a manifest.
        /// </summary>
        internal static JArray List()
        {
            // Built once per listing, so each project file is loaded once and not once per pack.
            var own = OwnInstalls();
            var list = new JArray();
            AddFrom(list, GameData.PacksRoot, true, own);
            AddFrom(list, GameData.DisabledRoot, false, own);
            return list;
        }

        private static void AddFrom(JArray list, string root, bool enabled,
            Dictionary<string, string> own)
        {
            if (!Directory.Exists(root))
                return;
            // Sorted case-insensitively so the card order is stable across file systems.
            foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d,
                StringComparer.OrdinalIgnoreCase))
            {
                // staging leftovers (*.installing) must not surface as packs.
                if (dir.EndsWith(".installing", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A directory without a readable manifest is not a pack and gets no card.
                var m = ReadManifest(dir);
                if (m == null)
                    continue;
                var folder = Path.GetFileName(dir);
                var card = new JObject
                {
                    ["folder"] = folder,
                    ["name"] = (string)m["name"] ?? folder,
                    ["version"] = (string)m["version"] ?? "",
                    ["author"] = (string)m["author"] ?? "",
                    ["npcs"] = ((m["npcs"] as JArray)?.Count) ?? 0,
                    ["enabled"] = enabled,
                };
                // An install written by one of the user's own projects points back at it.
                if (own.TryGetValue(folder, out var pid))
                    card["ownProject"] = pid;
                list.Add(card);
            }
        }

        /// <summary>
        /// Null covers both a missing file and invalid JSON; only the latter is logged.
        /// </summary>
        private static JObject ReadManifest(string dir)
        {
            var f = Path.Combine(dir, "manifest.json");
            if (!File.Exists(f))
                return null;
            try
            {
                return JObject.Parse(File.ReadAllText(f));
            }
            catch (Exception e)
            {
                Core.Log.Warning($"[packs] {f} unreadable: {e.Message}");
                return null;
            }
        }

        /// <summary>Folder name - project id - for every install an own project wrote.</summary>
        private static Dictionary<string, string> OwnInstalls()
        {
            // Case-insensitive like Windows folder names, so "MyPack" and "mypack" match.
            var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in ProjectFiles.List())
            {
                // A project that fails to load is skipped rather than failing the whole list.
                var pr = ProjectFiles.Load(s.folder, false);
                var folder = pr == null ? null : (string)pr.Editor["installedAs"];
                if (!string.IsNullOrEmpty(folder))
                    m[folder] = s.folder;
            }
            return m;
        }

        /// <summary>Move a pack between the enabled and disabled roots (next load takes effect).</summary>
        internal static JObject Toggle(string folder, bool enabled)
        {
            // Checked before any path is built from the name.
            if (!SafeName(folder))
                return Calls.Fail("bad_folder");
            var from = Path.Combine(enabled ? GameData.DisabledRoot : GameData.PacksRoot, folder);
            var to = Path.Combine(enabled ? GameData.PacksRoot : GameData.DisabledRoot, folder);
            if (!Directory.Exists(from))
                return Calls.Fail("not_found");
            // Refused rather than merged, so a pack never ends up in both roots at once.
            if (Directory.Exists(to))
                return Calls.Fail("exists");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                Directory.Move(from, to);
                Core.Log.Msg($"[packs] '{folder}' switched {(enabled ? "on" : "off")} ({from} -> {to}). Takes effect on the next save load.");
                return new JObject { ["ok"] = true };
            }
            catch (Exception e)
            {
                Core.Log.Error($"[packs] switching '{folder}' {(enabled ? "on" : "off")} failed: {e.Message}");
                return Calls.Fail("move_failed");
            }
        }

        /// <summary>Delete an installed pack, enabled or disabled.</summary>
        internal static JObject Remove(string folder)
        {
            if (!SafeName(folder))
                return Calls.Fail("bad_folder");
            // The enabled root is searched first; only the first copy found is deleted.
            foreach (var root in new[] { GameData.PacksRoot, GameData.DisabledRoot })
            {
                var dir = Path.Combine(root, folder);
                if (!Directory.Exists(dir))
                    continue;
                try
                {
                    Directory.Delete(dir, true);
                    Core.Log.Msg($"[packs] '{folder}' removed ({dir}).");
                    return new JObject { ["ok"] = true };
                }
                catch (Exception e)
                {
                    Core.Log.Error($"[packs] removing {dir} failed: {e.Message}");
                    return Calls.Fail("remove_failed");
                }
            }
            Core.Log.Warning($"[packs] remove: '{folder}' is not installed.");
            return Calls.Fail("not_found");
        }

        /// <summary>Folder names cross the WebView - no path smuggling.</summary>
        private static bool SafeName(string folder)
        {
            // Invalid file name characters include the path separators, so together with "." and
            // ".." the name cannot leave its root.
            var ok = !string.IsNullOrWhiteSpace(folder)
                && folder.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && folder != "." && folder != "..";
            if (!ok)
                Core.Log.Warning($"[packs] refused folder name '{folder}'.");
            return ok;
        }

        /// <summary>
        /// Every importable thing: pack zips in the import folder, plus every
        /// pack folder already installed - either one turns into ownable projects.
        /// </summary>
        internal static JArray Importable()
        {
            var list = new JArray();
            // Installed packs can be owned too.
            foreach (var root in new[] { GameData.PacksRoot, GameData.DisabledRoot })
            {
                if (!Directory.Exists(root))
                    continue;
                foreach (var dir in Directory.GetDirectories(root))
                {
                    // Uses PackImport's own test, not the manifest check List uses, so the two
                    // lists can differ.
                    if (!PackImport.IsPackFolder(dir))
                        continue;
                    var m = ReadManifest(dir);
                    list.Add(new JObject
                    {
                        ["path"] = dir,
                        ["name"] = (string)m?["name"] ?? Path.GetFileName(dir),
                        ["kind"] = "installed",
                        ["npcs"] = (m?["npcs"] as JArray)?.Count ?? 0,
                    });
                }
            }
            try
            {
                // Created on demand so the user has a folder to drop zips into.
                Directory.CreateDirectory(Paths.Import);
                foreach (var zip in Directory.GetFiles(Paths.Import, "*.zip"))
                    list.Add(new JObject
                    {
                        ["path"] = zip,
                        ["name"] = Path.GetFileNameWithoutExtension(zip),
                        ["kind"] = "zip",
                        ["npcs"] = -1,
                    });
            }
            catch (Exception e)
            {
                Core.Log.Error($"[packs] listing {Paths.Import} failed: {e.Message}");
            }
            return list;
        }

        /// <summary>
        /// Import a pack as own projects. The path must come from the import
        /// list the server itself produced - no arbitrary paths from the WebView.
        /// Returns the created project ids (folders).
        /// </summary>
        internal static System.Collections.Generic.List<string> Import(string path)
        {
            // Rebuilding the list means only paths the server itself offered are accepted; the
            // match ignores case.
            var known = Importable().OfType<JObject>()
                .Any(o => string.Equals((string)o["path"], path, StringComparison.OrdinalIgnoreCase));
            if (!known)
            {
                Core.Log.Warning($"[packs] import refused: '{path}' is not in the import list.");
                return new System.Collections.Generic.List<string>();
            }
            // Packs in the enabled root hand their folder name along as the installed id.
            var installedId = Directory.Exists(path) && Path.GetDirectoryName(path) == GameData.PacksRoot
                ? Path.GetFileName(path) : null;
            var created = PackImport.Import(path, installedId).Select(p => p.Folder).ToList();
            Core.Log.Msg($"[packs] import of {path}: {created.Count} project(s) {string.Join(", ", created)}.");
            return created;
        }
    }
}
