/*
 * Lists installed packs from the active and disabled roots, moves a pack folder between those
 * roots, deletes one, and lists and opens pack folders and zip archives for the editor. Each
 * listed folder is described from its manifest.json through ReadManifest. OwnInstalls tags the
 * folders that a project recorded under "installedAs". Toggle and Remove check the folder name
 * with SafeName before building any path, and report failures as Calls.Fail codes. Import opens a
 * path only if a fresh Importable call lists it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Personify.Editor;
using Personify.Project;

namespace Personify.Host
{
    /// Everything about packs that are already installed: listing them, switching them on or off,
    /// removing them and opening them in the editor.
    /// A pack that is on lives under the packs folder; a pack that is off has the same folder
    /// under the disabled folder. A switch takes effect on the next save load.
    internal static class PacksBridge
    {
        /// Loadable now, plus packs switched off. Own installs bring which project they belong to.
        internal static JArray List()
        {
            // Built once and shared by both roots, so each project file is loaded only once per
            // listing.
            var own = OwnInstalls();
            var list = new JArray();
            // Active packs come before disabled ones, and each root is sorted case-insensitively.
            // A folder present in both roots shows up twice, once with each "enabled" value.
            AddFrom(list, GameData.PacksRoot, true, own);
            AddFrom(list, GameData.DisabledRoot, false, own);
            return list;
        }

        private static void AddFrom(JArray list, string root, bool enabled,
            Dictionary<string, string> own)
        {
            if (!Directory.Exists(root)) return;
            foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, System.StringComparer.OrdinalIgnoreCase))
            {
                // Folders whose names end in ".installing" are left out of the list.
                if (dir.EndsWith(".installing", System.StringComparison.OrdinalIgnoreCase)) continue;
                var m = ReadManifest(dir);
                // A folder with no manifest, or with one that does not parse, is skipped.
                if (m == null) continue;
                var folder = Path.GetFileName(dir);
                var row = new JObject
                {
                    ["folder"] = folder,
                    ["name"] = (string)m["name"] ?? folder,
                    ["version"] = (string)m["version"] ?? "",
                    ["author"] = (string)m["author"] ?? "",
                    ["npcs"] = (m["npcs"] as JArray)?.Count ?? 0,
                    ["enabled"] = enabled,
                };
                // "ownProject" is set only when a project's installedAs matches this folder name,
                // ignoring case.
                if (own.TryGetValue(folder, out var pid)) row["ownProject"] = pid;
                list.Add(row);
            }
        }

        private static JObject ReadManifest(string dir)
        {
            var path = Path.Combine(dir, "manifest.json");
            // A missing manifest returns null without logging; a parse failure logs a warning and
            // also returns null.
            if (!File.Exists(path)) return null;
            try
            {
                return JObject.Parse(File.ReadAllText(path));
            }
            catch (System.Exception ex)
            {
                Core.Log.Warning("[packs] " + path + " unreadable: " + ex.Message);
                return null;
            }
        }

        /// <summary>Install folders of own projects, mapped to their project folder, from what the projects say.</summary>
        private static Dictionary<string, string> OwnInstalls()
        {
            var own = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var s in ProjectFiles.List())
            {
                var p = ProjectFiles.Load(s.folder);
                // A project that fails to load or has no installedAs is skipped. If two projects
                // name the same install folder, the later one in ProjectFiles.List order wins.
                var installed = p == null ? null : (string)p.Editor["installedAs"];
                if (!string.IsNullOrEmpty(installed)) own[installed] = s.folder;
            }
            return own;
        }

        /// Moves a pack between the active folder and the disabled one.
        internal static JObject Toggle(string folder, bool enabled)
        {
            if (!SafeName(folder)) return Calls.Fail("bad_folder");
            // The enabled flag names the target state. Toggle("MyPack", true) moves
            // DisabledRoot/MyPack to PacksRoot/MyPack, and false moves it the other way.
            var from = Path.Combine(enabled ? GameData.DisabledRoot : GameData.PacksRoot, folder);
            var to = Path.Combine(enabled ? GameData.PacksRoot : GameData.DisabledRoot, folder);
            if (!Directory.Exists(from)) return Calls.Fail("not_found");
            // An existing folder at the target is never overwritten; the call fails with "exists"
            // instead.
            if (Directory.Exists(to)) return Calls.Fail("exists");
            try
            {
                // Creates the target root if it is missing, for example the disabled root on the
                // first switch-off.
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                Directory.Move(from, to);
                Core.Log.Msg($"[packs] '{folder}' switched {(enabled ? "on" : "off")} ({from} -> {to}). Takes effect on the next save load.");
                return new JObject { ["ok"] = true };
            }
            catch (System.Exception ex)
            {
                Core.Log.Error($"[packs] switching '{folder}' {(enabled ? "on" : "off")} failed: {ex.Message}");
                return Calls.Fail("move_failed");
            }
        }

        internal static JObject Remove(string folder)
        {
            if (!SafeName(folder)) return Calls.Fail("bad_folder");
            // The packs root is checked first. Only the first match is deleted before returning,
            // so a same-named copy in the disabled root survives.
            foreach (var root in new[] { GameData.PacksRoot, GameData.DisabledRoot })
            {
                var dir = Path.Combine(root, folder);
                if (!Directory.Exists(dir)) continue;
                try
                {
                    Directory.Delete(dir, true);
                    Core.Log.Msg($"[packs] '{folder}' removed ({dir}).");
                    return new JObject { ["ok"] = true };
                }
                catch (System.Exception ex)
                {
                    Core.Log.Error("[packs] removing " + dir + " failed: " + ex.Message);
                    return Calls.Fail("remove_failed");
                }
            }
            Core.Log.Warning("[packs] remove: '" + folder + "' is not installed.");
            return Calls.Fail("not_found");
        }

        private static bool SafeName(string folder)
        {
            // Rejects empty names, any character invalid in a file name (directory separators
            // included), and "." and "..". Path.Combine therefore always yields a single folder
            // directly under a root.
            var ok = !string.IsNullOrWhiteSpace(folder)
                && folder.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && folder != "." && folder != "..";
            if (!ok) Core.Log.Warning("[packs] refused folder name '" + folder + "'.");
            return ok;
        }

        /// <summary>
        /// Everything the editor can open: pack folders (switched on or off) and zip archives in the
        /// import folder. "npcs" is -1 for a zip - it is not counted before opening.
        /// </summary>
        internal static JArray Importable()
        {
            var list = new JArray();
            foreach (var root in new[] { GameData.PacksRoot, GameData.DisabledRoot })
            {
                if (!Directory.Exists(root)) continue;
                foreach (var dir in Directory.GetDirectories(root))
                {
                    // Unlike List, this uses PackImport.IsPackFolder and does not sort. The
                    // manifest may be null, so name and npcs fall back to the folder name and 0.
                    if (!PackImport.IsPackFolder(dir)) continue;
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
                // Creates the import folder if needed. If listing it fails, the error is logged
                // and the installed entries already gathered are still returned.
                Directory.CreateDirectory(Paths.Import);
                foreach (var file in Directory.GetFiles(Paths.Import, "*.zip"))
                {
                    list.Add(new JObject
                    {
                        ["path"] = file,
                        ["name"] = Path.GetFileNameWithoutExtension(file),
                        ["kind"] = "zip",
                        ["npcs"] = -1,
                    });
                }
            }
            catch (System.Exception ex) { Core.Log.Error("[packs] listing " + Paths.Import + " failed: " + ex.Message); }
            return list;
        }

        /// <summary>Only paths the import list itself named may be opened - the UI never types a path.</summary>
        internal static List<string> Import(string path)
        {
            // The list is rebuilt on each call and compared with the exact path string, ignoring
            // case. A path that is not listed yields an empty list.
            if (!Importable().OfType<JObject>().Any(o => string.Equals(
                (string)o["path"], path, System.StringComparison.OrdinalIgnoreCase)))
            {
                Core.Log.Warning("[packs] import refused: '" + path + "' is not in the import list.");
                return new List<string>();
            }
            // The folder name is passed as owner only for a directory directly under PacksRoot,
            // matched by exact string. Disabled pack folders and zips pass null.
            var own = Directory.Exists(path) && Path.GetDirectoryName(path) == GameData.PacksRoot
                ? Path.GetFileName(path) : null;
            // Returns the folders of the projects PackImport created.
            var folders = PackImport.Import(path, own).Select(p => p.Folder).ToList();
            Core.Log.Msg($"[packs] import of {path}: {folders.Count} project(s) {string.Join(", ", folders)}.");
            return folders;
        }
    }
}
