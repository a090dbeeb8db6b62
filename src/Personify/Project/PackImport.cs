using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Personify.Project
{
    /// <summary>
    /// Treats a downloaded or hand-copied pack as editable source: a folder (or a .zip) with a manifest.json is copied
    /// into a free project folder named after the pack. Installing never happens automatically: the imported project
    /// shows up in the Projects list.
    /// </summary>
    public static class PackImport
    {
        /// <summary>Copies the pack - or every Personnel pack found in the .zip - into the projects folder and opens it.</summary>
        public static List<PackProject> Import(string path, string installedAs = null)
        {
            // Failures are logged, never thrown. The caller sees only the list, which is empty
            // when nothing was imported.
            var done = new List<PackProject>();
            try
            {
                if (Directory.Exists(path))
                {
                    PackProject p = FromFolder(path, installedAs);
                    if (p != null) done.Add(p);
                }
                else if (File.Exists(path) && path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    done.AddRange(FromZip(path));
                else
                    ProjectLog.Error("[import] " + path + " is neither a pack folder nor a .zip.");
            }
            catch (Exception exc) { ProjectLog.Error("[import] " + path + " failed: " + exc.Message); }
            return done;
        }

        public static bool IsPackFolder(string dir)
        {
            string f = Path.Combine(dir, PackProject.ManifestFile);
            if (!File.Exists(f)) return false;
            // A pack folder is one whose manifest parses as an object holding an npcs array. A
            // root array or bad JSON counts as "not a pack".
            try { return JObject.Parse(File.ReadAllText(f))["npcs"] is JArray; }
            catch (Exception exc) { ProjectLog.Warn("[import] " + f + " is not valid JSON: " + exc.Message); return false; }
        }

        private static PackProject FromFolder(string dir, string installedAs)
        {
            if (!IsPackFolder(dir)) { ProjectLog.Error("[import] " + dir + " has no Personnel manifest.json with an npcs list."); return null; }
            JObject manifest = JObject.Parse(File.ReadAllText(Path.Combine(dir, PackProject.ManifestFile)));
            string name = (string)manifest["name"];
            if (string.IsNullOrWhiteSpace(name))
            {
                // Trimming first keeps a trailing slash from giving an empty name. Example:
                // "packs/Foo/" gives "Foo".
                name = Path.GetFileName(dir.TrimEnd('/', '\\'));
                manifest["name"] = name;
            }

            string folder = ProjectFiles.FreeFolder(name);
            string target = ProjectFiles.ProjectDir(folder);
            // The files are copied before Save runs, so Save writes over the copied manifest.json
            // with the edited manifest.
            CopyTree(dir, target);

            PackProject p = new PackProject { Folder = folder, Dir = target, Manifest = manifest };
            JObject ed = p.Editor;
            // Always set to this editor's format number, whatever the imported pack carried.
            ed["formatVersion"] = PackProject.FormatVersion;
            if (ed["modVersion"] == null) ed["modVersion"] = "1.0.0";
            if (ed["license"] == null) ed["license"] = "All rights reserved";
            ed["importedFrom"] = dir;
            if (!string.IsNullOrEmpty(installedAs)) ed["installedAs"] = installedAs;
            if (!ProjectFiles.Save(p, forceSnapshot: true)) return null;
            ProjectLog.Info($"[import] '{name}' ({p.Npcs.Count} NPC(s)) from {dir} -> project '{folder}'.");
            return p;
        }

        private static List<PackProject> FromZip(string zip)
        {
            var done = new List<PackProject>();
            // A fresh folder per import, so two imports never extract into the same place.
            string temp = Path.Combine(Path.GetTempPath(), "personify-import-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            try
            {
                // Entries go under a folder named for the zip, so a pack at the archive root whose
                // manifest has no name is named for the zip.
                string root = Path.Combine(temp, Path.GetFileNameWithoutExtension(zip));
                // The trailing separator makes the prefix test exact. A sibling such as "<root>x"
                // cannot pass, and entries whose ".." segments resolve outside root are skipped.
                string baseFull = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
                using (ZipArchive za = ZipFile.OpenRead(zip))
                    foreach (ZipArchiveEntry e in za.Entries)
                    {
                        string target = Path.GetFullPath(Path.Combine(root, e.FullName));
                        if (!target.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                        { ProjectLog.Warn($"[import] {zip}: entry '{e.FullName}' points outside the archive - skipped."); continue; }
                        // Entries ending in a slash are directories and have no content to
                        // extract.
                        if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) Directory.CreateDirectory(target);
                        else { Directory.CreateDirectory(Path.GetDirectoryName(target)); e.ExtractToFile(target, true); }
                    }

                // manifests may sit at the archive root or in any subfolder
                foreach (string f in Directory.GetFiles(temp, PackProject.ManifestFile, SearchOption.AllDirectories))
                {
                    string packDir = Path.GetDirectoryName(f);
                    if (!IsPackFolder(packDir)) continue;
                    PackProject p = FromFolder(packDir, null);
                    // The temp path stored by FromFolder is gone after cleanup, so importedFrom is
                    // replaced with the zip path and saved again.
                    if (p != null) { p.Editor["importedFrom"] = zip; ProjectFiles.Save(p); done.Add(p); }
                }
                if (done.Count == 0) ProjectLog.Error("[import] " + zip + " contains no Personnel pack.");
            }
            finally
            {
                // A temp folder that cannot be removed only logs a warning. Projects already
                // imported are still returned.
                try { Directory.Delete(temp, true); }
                catch (Exception exc) { ProjectLog.Warn("[import] temp folder " + temp + " not removed: " + exc.Message); }
            }
            return done;
        }

        private static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(from))
            {
                // The editor folder is skipped at every depth, so imported editor-only files never
                // come along.
                if (Path.GetFileName(d) == PackProject.EditorDir) continue;   // never copy the editor folder
                CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
            }
        }
    }
}
