using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json.Linq;

namespace Personify.Project
{
    /// <summary>
    /// Import of a format 2 pack - an installed mod folder or a zip of one - as
    /// an editable project. The file the result is saved to is always
    /// manifest.json; every field the editor does not own is kept as it was.
    /// A <c>.personify</c> folder inside the pack is not copied.
    /// </summary>
    public static class PackImport
    {
        /// <summary>
        /// Imports one pack. A directory is that pack; a zip may hold one pack or
        /// several (one project per manifest.json found inside).
        /// </summary>
        /// <param name="installedAs">
        /// The name of the installed copy, when importing a Mods/ folder; it is
        /// recorded in the project's editor block. Null for an external folder
        /// or an archive.
        /// </param>
        public static List<PackProject> Import(string path, string installedAs = null)
        {
            List<PackProject> done = new List<PackProject>();
            try
            {
                // A folder takes precedence; a file counts only when its name ends in .zip, in any
                // case.
                if (Directory.Exists(path))
                {
                    PackProject p = FromFolder(path, installedAs);
                    if (p != null) done.Add(p);
                }
                else if (File.Exists(path) && path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    done.AddRange(FromZip(path));
                }
                else
                {
                    ProjectLog.Error("[import] " + path + " is neither a pack folder nor a .zip.");
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and whatever was already imported is still returned.
                ProjectLog.Error("[import] " + path + " failed: " + e.Message);
            }
            return done;
        }

        /// <summary>True when the folder holds a Personnel pack manifest.</summary>
        public static bool IsPackFolder(string dir)
        {
            string m = Path.Combine(dir, PackProject.ManifestFile);
            if (!File.Exists(m)) return false;
            // The manifest counts as a pack only when npcs is an array; a parse error is logged
            // and treated as no pack.
            try { return JObject.Parse(File.ReadAllText(m))["npcs"] is JArray; }
            catch (Exception e) { ProjectLog.Warn("[import] " + m + " is not valid JSON: " + e.Message); return false; }
        }

        private static PackProject FromFolder(string dir, string installedAs)
        {
            if (!IsPackFolder(dir))
            {
                ProjectLog.Error("[import] " + dir + " has no Personnel manifest.json with an npcs list.");
                return null;
            }
            JObject m = JObject.Parse(File.ReadAllText(Path.Combine(dir, PackProject.ManifestFile)));
            string name = (string)m["name"];
            if (string.IsNullOrWhiteSpace(name))
            {
                // Trailing separators are trimmed first, otherwise GetFileName would return an
                // empty string.
                name = Path.GetFileName(dir.TrimEnd('/', '\\'));
                m["name"] = name;
            }
            // A free folder name is picked so an import never overwrites an existing project.
            string folder = ProjectFiles.FreeFolder(name);
            string target = ProjectFiles.ProjectDir(folder);
            // Editor folders from the source are skipped, so stale backups are not carried over.
            CopyTree(dir, target); // everything but .personify folders

            PackProject p = new PackProject { Folder = folder, Dir = target, Manifest = m };
            JObject e = p.Editor;
            e["formatVersion"] = PackProject.FormatVersion;
            if (e["modVersion"] == null) e["modVersion"] = "1.0.0";
            if (e["license"] == null) e["license"] = "All rights reserved";
            e["importedFrom"] = dir;
            if (!string.IsNullOrEmpty(installedAs)) e["installedAs"] = installedAs;

            if (!ProjectFiles.Save(p, stampIds: true, makeBackup: true)) return null;
            ProjectLog.Info("[import] '" + name + "' (" + p.Npcs.Count + " NPC(s)) from " + dir + " -> project '" + folder + "'.");
            return p;
        }

        private static List<PackProject> FromZip(string zip)
        {
            List<PackProject> done = new List<PackProject>();
            // A unique temp folder keeps concurrent or repeated imports apart.
            string tmp = Path.Combine(Path.GetTempPath(), "personify-import-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try
            {
                // Entries go under a folder named for the zip, so a pack at the archive root whose
                // manifest has no name is named for the zip.
                string into = Path.Combine(tmp, Path.GetFileNameWithoutExtension(zip));
                // The trailing separator stops a sibling such as intoX from passing the prefix
                // check.
                string root = Path.GetFullPath(into) + Path.DirectorySeparatorChar;
                using (ZipArchive a = ZipFile.OpenRead(zip))
                {
                    foreach (ZipArchiveEntry e in a.Entries)
                    {
                        // Archive path traversal: an entry escaping the destination is refused.
                        string dst = Path.GetFullPath(Path.Combine(into, e.FullName));
                        if (!dst.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        {
                            ProjectLog.Warn("[import] " + zip + ": entry '" + e.FullName + "' points outside the archive - skipped.");
                            continue;
                        }
                        // Entries ending in a slash are directories and have no content to
                        // extract.
                        if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) { Directory.CreateDirectory(dst); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        e.ExtractToFile(dst, true);
                    }
                }
                // Every manifest found becomes its own project, so a zip with several packs yields
                // several.
                foreach (string m in Directory.GetFiles(tmp, PackProject.ManifestFile, SearchOption.AllDirectories))
                {
                    string dir = Path.GetDirectoryName(m);
                    if (!IsPackFolder(dir)) continue;
                    PackProject p = FromFolder(dir, null);
                    if (p != null)
                    {
                        // The temp path recorded by FromFolder is replaced with the zip path, and
                        // the file is saved again without a new backup.
                        p.Editor["importedFrom"] = zip;
                        ProjectFiles.Save(p, stampIds: false, makeBackup: false);
                        done.Add(p);
                    }
                }
                if (done.Count == 0) ProjectLog.Error("[import] " + zip + " contains no Personnel pack.");
            }
            finally
            {
                // Cleanup failure is only logged, so the imported projects are still returned.
                try { Directory.Delete(tmp, true); }
                catch (Exception e) { ProjectLog.Warn("[import] temp folder " + tmp + " not removed: " + e.Message); }
            }
            return done;
        }

        private static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(from))
            {
                // Compared by exact name, so only folders named exactly .personify are skipped.
                if (Path.GetFileName(d) == PackProject.EditorDir) continue;
                CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
            }
        }
    }
}
