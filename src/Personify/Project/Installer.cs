/*
 * Turns a pack project into installed content and into a shareable zip package. Expected collects
 * the project folder's files plus a manifest generated from the project, keyed by '/'-separated
 * relative path. Install writes that set into a staging folder and moves it into the packs folder,
 * Publish zips the same set with package metadata, and State hashes it against what is on disk.
 * The project's Editor object holds the shared state: "installedAs" records the folder last
 * installed to, and State, Uninstall and a later Install after a rename all read it. Install and
 * Uninstall save the project after changing that record.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Personify.Project
{
    /// <summary>Privacy: this neither records nor reports to anyone - the pack stays on the player's end.</summary>
    public static class Installer
    {
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Prefers the recorded "installedAs" folder, so a pack renamed after its last install is
        /// still looked up where it sits; with nothing recorded it falls back to the sanitized
        /// current name.
        /// </summary>
        public static string InstallName(PackProject p)
        {
            string named = (string)p.Editor["installedAs"];
            return string.IsNullOrEmpty(named) ? ProjectFiles.Sanitize(p.Name) : named;
        }

        public static string State(PackProject p, string packsRoot)
        {
            string target = Path.Combine(packsRoot, InstallName(p));
            // A name that resolves outside packsRoot counts as not installed, so Read is not run
            // on a folder outside the packs folder.
            if (!InsidePacks(packsRoot, target) || !Directory.Exists(target)) return "not_installed";
            // Both sides become ordinal-sorted maps of path to bytes and are hashed the same way,
            // so any added, missing, renamed or altered file gives "changed", including a stray
            // file left in the install folder.
            try { return Hash(Expected(p)) == Hash(Read(target)) ? "installed" : "changed"; }
            // the true state is unknown - 'changed' invites a reinstall, never a false 'installed'
            catch (Exception e) { ProjectLog.Warn($"[install] comparing '{p.Folder}' with {target} failed: {e.Message}"); return "changed"; }
        }

        /// <summary>Stages the exact published content, then swaps it in - a failure never leaves a half install.</summary>
        public static InstallResult Install(PackProject p, string packsRoot, IReadOnlyList<KnownNpc> catalog = null)
        {
            // Any error count above zero stops the install before the disk is touched, and only
            // the first error's text reaches the log.
            List<Problem> ps = Problems.Check(p, catalog);
            int errors = Problems.ErrorCount(ps);
            if (errors > 0)
            {
                ProjectLog.Warn($"[install] '{p.Folder}' not installed: {errors} error(s), first: {ps.First(x => x.severity == "error").text}");
                return new InstallResult { ok = false, code = "blocked", text = $"{errors} error(s) block the install." };
            }
            string name = ProjectFiles.Sanitize(p.Name);
            // Staging sits beside the target as "<sanitized name>.installing", and a leftover
            // staging folder from an earlier failed run is wiped before reuse.
            string target = Path.Combine(packsRoot, name), staging = target + ".installing";
            try
            {
                Directory.CreateDirectory(packsRoot);
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                Directory.CreateDirectory(staging);
                // Expected is computed fresh here, so the installed files match what State hashes
                // later as long as the project is unchanged.
                foreach (KeyValuePair<string, byte[]> f in Expected(p))
                {
                    string dst = Path.Combine(staging, f.Key.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    File.WriteAllBytes(dst, f.Value);
                }
                string known = (string)p.Editor["installedAs"];
                // A different recorded name means the pack was renamed since its last install. The
                // old folder is deleted only when it resolves inside packsRoot and is otherwise
                // logged and kept. Case is ignored, so a rename that only changes letter case is
                // not treated as a separate folder.
                if (!string.IsNullOrEmpty(known) && !string.Equals(known, name, StringComparison.OrdinalIgnoreCase))
                {
                    string stale = Path.Combine(packsRoot, known);
                    if (!InsidePacks(packsRoot, stale)) ProjectLog.Warn($"[install] old install '{known}' is not inside {packsRoot} - left as it is.");
                    else if (Directory.Exists(stale)) { Directory.Delete(stale, true); ProjectLog.Info($"[install] removed the old install {stale} (pack renamed)."); }
                }
                // Directory.Move throws when the destination exists, so the previous install under
                // the same name is removed first.
                if (Directory.Exists(target)) Directory.Delete(target, true);
                Directory.Move(staging, target);
                // The record is written only after the move succeeds, so a failure leaves
                // "installedAs" naming the last completed install.
                p.Editor["installedAs"] = name;
                p.Editor["installedUtc"] = DateTime.UtcNow;
                ProjectFiles.Save(p, false, false);
                ProjectLog.Info($"[install] '{p.Folder}' ({p.Npcs.Count} NPC(s)) installed to {target}.");
                return new InstallResult { ok = true, code = "installed", path = target, text = $"Installed {p.Npcs.Count} NPC(s)." };
            }
            catch (Exception e)
            {
                ProjectLog.Error($"[install] '{p.Folder}' to {target} failed: {e.Message}");
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
                // the staging folder is only cleanup - the install already failed above
                catch (Exception cleanupError) { ProjectLog.Warn($"[install] staging folder {staging} not removed: {cleanupError.Message}"); }
                return new InstallResult { ok = false, code = "install_failed", text = "Install failed: " + e.Message };
            }
        }

        /// <summary>
        /// Returns true when nothing is recorded, or when the folder is gone and the record is
        /// cleared; a folder already missing from disk still counts as success. Returns false when
        /// the recorded name resolves outside packsRoot or when deleting or saving throws.
        /// </summary>
        public static bool Uninstall(PackProject p, string packsRoot)
        {
            string name = (string)p.Editor["installedAs"];
            if (string.IsNullOrEmpty(name)) { ProjectLog.Info($"[install] '{p.Folder}' was never installed - nothing to remove."); return true; }
            string target = Path.Combine(packsRoot, name);
            if (!InsidePacks(packsRoot, target)) { ProjectLog.Error($"[install] '{p.Folder}' names an install '{name}' outside {packsRoot} - not removed."); return false; }
            try
            {
                if (Directory.Exists(target)) Directory.Delete(target, true);
                // With both keys removed, InstallName falls back to the sanitized current name.
                p.Editor.Remove("installedAs"); p.Editor.Remove("installedUtc");
                ProjectFiles.Save(p, false, false);
                ProjectLog.Info($"[install] removed {target}.");
                return true;
            }
            catch (Exception e) { ProjectLog.Error($"[install] removing {target} failed: {e.Message}"); return false; }
        }

        public static InstallResult Publish(PackProject p, string exportsRoot, string personnelVersion, IReadOnlyList<KnownNpc> catalog = null)
        {
            // Runs the same error check as Install, so a pack that cannot be installed cannot be
            // packaged either.
            List<Problem> ps = Problems.Check(p, catalog);
            if (Problems.ErrorCount(ps) > 0) return new InstallResult { ok = false, code = "blocked", text = Problems.ErrorCount(ps) + " error(s) block publishing." };
            JObject ed = p.Editor;
            // PackageName turns every character that is not an ASCII letter, digit or underscore
            // into '_', so "Night Crew!" becomes "Night_Crew_".
            string folder = ProjectFiles.Sanitize(p.Name);
            // Thunderstore names may only contain letters, digits and underscore
            string safe = PackageName(folder.Replace(' ', '_'));
            // The version is reduced to three numeric parts, giving a file such as
            // Night_Crew-1.2.0.zip.
            string version = NormalizeVersion((string)ed["modVersion"]);
            string path = Path.Combine(exportsRoot, safe + "-" + version + ".zip");
            try
            {
                Directory.CreateDirectory(exportsRoot);
                // ZipArchiveMode.Create cannot open a file that already exists, so an earlier
                // build with the same name and version is deleted first.
                if (File.Exists(path)) File.Delete(path);
                using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                {
                    // Pack files go under Personnel/Packs/<sanitized name>/, the same path the
                    // README gives for a manual copy, while the package files sit at the zip root.
                    foreach (KeyValuePair<string, byte[]> f in Expected(p)) Put(zip, "Personnel/Packs/" + folder + "/" + f.Key, f.Value);
                    string desc = (string)ed["description"]; if (string.IsNullOrWhiteSpace(desc)) desc = "Custom NPCs for Schedule I, made with Personify.";
                    JObject manifest = new JObject
                    {
                        ["name"] = safe,
                        ["version_number"] = version,
                        ["website_url"] = (string)ed["websiteUrl"] ?? "",
                        ["description"] = desc.Length > 250 ? desc.Substring(0, 250) : desc,
                        ["dependencies"] = new JArray("WelteNia-Personnel-" + NormalizeVersion(personnelVersion))
                    };
                    Put(zip, "manifest.json", Utf8.GetBytes(manifest.ToString(Formatting.Indented)));
                    Put(zip, "README.md", Utf8.GetBytes(Readme(p, folder, desc)));
                    string license = (string)ed["license"]; Put(zip, "LICENSE", Utf8.GetBytes((string.IsNullOrWhiteSpace(license) ? "All rights reserved" : license) + "\n"));
                    string icon = (string)ed["iconSource"];
                    // iconSource is a '/'-separated path relative to the project folder. If it is
                    // blank or the file is missing, the package is still built and only a warning
                    // is logged.
                    string iconPath = string.IsNullOrWhiteSpace(icon) ? null : Path.Combine(p.Dir, icon.Replace('/', Path.DirectorySeparatorChar));
                    if (iconPath != null && File.Exists(iconPath)) Put(zip, "icon.png", File.ReadAllBytes(iconPath));
                    else ProjectLog.Warn($"[publish] '{p.Folder}' has no icon - Thunderstore needs a 256x256 icon.png before upload.");
                }
                ProjectLog.Info($"[publish] '{p.Folder}' -> {path}");
                return new InstallResult { ok = true, code = "published", path = path, text = "Package built." };
            }
            catch (Exception e) { ProjectLog.Error($"[publish] '{p.Folder}' failed: {e.Message}"); return new InstallResult { ok = false, code = "publish_failed", text = "Publishing failed: " + e.Message }; }
        }

        /// <summary>Thunderstore Readme for the package: NPC summary plus install steps.</summary>
        static string Readme(PackProject p, string packName, string description)
        {
            StringBuilder md = new StringBuilder();
            md.Append("# ").Append(p.Name).Append("\n\n").Append(description).Append("\n\n");
            md.Append("Made with Personify. Needs the Personnel mod.\n\n## Install\n");
            md.Append("A mod manager installs it. By hand: copy `Personnel/Packs/").Append(packName).Append("` into `UserData/Personnel/Packs/`.\n\n## NPCs\n");
            // Only NPC entries that are JSON objects are listed, each with its name and the role
            // from Problems.Role.
            foreach (JToken t in p.Npcs)
            {
                if (t is JObject n)
                    md.Append("- **").Append((string)n["name"]).Append("** (").Append(Problems.Role(n)).Append(")\n");
            }
            return md.ToString();
        }

        static bool InsidePacks(string packsRoot, string target)
        {
            // Both paths are resolved in full so ".." segments cannot lead out. The root gets
            // exactly one trailing separator, so "/packs2/x" does not pass as inside "/packs". The
            // length check rejects the packs folder itself. An empty packsRoot means the current
            // directory, and case is ignored.
            string root = Path.GetFullPath(string.IsNullOrEmpty(packsRoot) ? "." : packsRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(target);
            return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        static void Put(ZipArchive zip, string name, byte[] data)
        {
            using (Stream s = zip.CreateEntry(name, CompressionLevel.Optimal).Open()) s.Write(data, 0, data.Length);
        }

        static string PackageName(string s)
        {
            StringBuilder b = new StringBuilder();
            foreach (char c in s)b.Append((c < 128 && char.IsLetterOrDigit(c)) || c == '_' ? c : '_');
            // Input with no characters at all yields "NPC_Pack".
            return b.Length == 0 ? "NPC_Pack" : b.ToString();
        }

        public static string NormalizeVersion(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return "1.0.0";
            // Traces: "v1.2" gives "1.2.0", "2.0.3-beta" gives "2.0.3", "1.x.3.4" gives "1.0.3",
            // "01" gives "1.0.0", and blank input gives "1.0.0". Only a lowercase leading 'v' is
            // stripped, and empty parts from ".." are dropped.
            List<string> parts = v.Trim().TrimStart('v').Split('-')[0].Split('.').Where(x => x.Length > 0).ToList();
            while (parts.Count < 3) parts.Add("0");
            return string.Join(".", parts.Take(3).Select(x => { int n; return int.TryParse(x, out n) ? n.ToString() : "0"; }));
        }

        // everything the install should contain: real files + a manifest generated from the project
        static SortedDictionary<string, byte[]> Expected(PackProject p)
        {
            // Ordinal ordering gives Hash the same entry sequence on every machine and culture.
            SortedDictionary<string, byte[]> files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            string dir = Path.GetFullPath(p.Dir);
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                string rel = f.Substring(dir.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                if (rel.StartsWith(".personify/", StringComparison.Ordinal)) continue; // the project is source, not content
                if (rel == "manifest.json" || rel.EndsWith(".tmp", StringComparison.Ordinal)) continue; // generated from this project
                files[rel] = File.ReadAllBytes(f);
            }
            // A manifest.json on disk is skipped above and replaced by one generated from the
            // project, so installs and State both see the generated manifest.
            files["manifest.json"] = Utf8.GetBytes(p.InstallManifest().ToString(Formatting.Indented));
            return files;
        }

        /// <summary>
        /// Unlike Expected, nothing is excluded here, so every file in the install folder takes
        /// part in the comparison.
        /// </summary>
        static SortedDictionary<string, byte[]> Read(string dir)
        {
            SortedDictionary<string, byte[]> files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            string full = Path.GetFullPath(dir);
            foreach (string f in Directory.GetFiles(full, "*", SearchOption.AllDirectories))
                files[f.Substring(full.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/')] = File.ReadAllBytes(f);
            return files;
        }

        static string Hash(SortedDictionary<string, byte[]> files)
        {
            // For each entry in key order, the path plus a newline and then the file bytes go into
            // one SHA-256. The empty final block closes the hash, and the Base64 text is only
            // compared for equality.
            using (SHA256 sha = SHA256.Create())
            {
                foreach (KeyValuePair<string, byte[]> f in files)
                {
                    byte[] key = Utf8.GetBytes(f.Key + "\n");
                    sha.TransformBlock(key, 0, key.Length, null, 0); sha.TransformBlock(f.Value, 0, f.Value.Length, null, 0);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return Convert.ToBase64String(sha.Hash);
            }
        }
    }
}
