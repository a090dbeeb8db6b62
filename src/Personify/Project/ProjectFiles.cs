using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Personify.Editor;

namespace Personify.Project;

/// <summary>One reading in a project's history. `id` is the file's name without its extension.</summary>
public sealed class HistoryEntry
{
    /// <summary>
    /// Restore takes this as its historyId argument.
    /// </summary>
    public string id;
    /// <summary>
    /// Read from the file's last write time. A reading that later saves overwrote shows the time of
    /// the last overwrite, not the time in its name.
    /// </summary>
    public DateTime savedUtc;
    public int npcs;
}

/// <summary>One project in the Projects folder, as the project list shows it. A project whose manifest does not load is left out of the list.</summary>
public sealed class ProjectSummary
{
    public string folder;
    public string name;
    public int npcs;
    /// <summary>2 for a project with a manifest, 1 for a 1.x project.</summary>
    public int formatVersion;
    /// <summary>What the install state says about the project; "not_installed" when nothing says otherwise.</summary>
    public string install;
}

/// <summary>The access to the Projects folder: folder names, load, save, history and delete.</summary>
public static class ProjectFiles
{
    /// <summary>The most readings kept in a project's history; the oldest are taken out beyond it.</summary>
    public const int HistoryLimit = 50;
    /// <summary>The time in which later saves overwrite the last reading instead of making a new one.</summary>
    public const double HistorySpacingSeconds = 60;
    /// <summary>The Projects folder.</summary>
    public static string Root { get; set; }

    /// <summary>
    /// Root has to be set before any call that builds a folder path.
    /// </summary>
    public static string ProjectDir(string folder) => Path.Combine(Root, folder);

    static string HistoryDir(string dir) => Path.Combine(dir, ".personify", "history");

    /// <summary>All projects, sorted by name. A folder with a manifest is shown when it loads; a folder with only the 1.x project file is shown as format 1.</summary>
    public static List<ProjectSummary> List(Func<PackProject, string> installState = null)
    {
        var list = new List<ProjectSummary>();
        try
        {
            // Creates the Projects folder on first listing, so an empty list does not mean a
            // failure.
            Directory.CreateDirectory(Root);
            foreach (string dir in Directory.GetDirectories(Root))
            {
                string folder = Path.GetFileName(dir);
                // A manifest wins over a 1.x project.json in the same folder.
                if (File.Exists(Path.Combine(dir, "manifest.json")))
                {
                    // migrate: false keeps the listing from writing anything.
                    var project = Load(folder, migrate: false);
                    if (project != null)
                        list.Add(new ProjectSummary { folder = folder, name = project.Name,
                                                      npcs = project.Npcs.Count, formatVersion = PackProject.FormatVersion,
                                                      install = installState?.Invoke(project) ?? "not_installed" });
                }
                else if (File.Exists(Path.Combine(dir, "project.json")))
                {
                    var p = Migration.ReadV1(Path.Combine(dir, "project.json"));
                    // A 1.x file that does not read is still listed, under its folder name with 0
                    // NPCs.
                    list.Add(new ProjectSummary { folder = folder, name = p?.Name ?? folder,
                                                  npcs = p?.Npcs?.Count ?? 0, formatVersion = 1,
                                                  install = "not_installed" });
                }
            }
        }
        catch (Exception e) { ProjectLog.Error($"[project] listing {Root} failed: {e.Message}"); }
        // Runs outside the try, so a listing cut short by an exception is still returned sorted.
        list.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    /// <summary>A folder name for a project name: every character other than letters, digits, '-', '_' and space becomes "_". An empty result becomes "Untitled".</summary>
    public static string Sanitize(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "Untitled";
        var b = new System.Text.StringBuilder(s.Length);
        // Dots and separators become "_", so the result cannot climb out of Root. "Frank's Pack!"
        // becomes "Frank_s Pack_".
        foreach (char c in s) b.Append(char.IsLetterOrDigit(c) || c is '-' or '_' or ' ' ? c : '_');
        string clean = b.ToString().Trim();
        return clean.Length == 0 ? "Untitled" : clean;
    }

    /// <summary>The first free folder name at or after "name": "Frank" becomes "Frank 2"... — a new project never goes into a folder that is already there.</summary>
    public static string FreeFolder(string name)
    {
        string n = Sanitize(name);
        string folder = n;
        int k = 2;
        while (Directory.Exists(ProjectDir(folder))) folder = $"{n} {k++}";
        return folder;
    }

    /// <summary>Creates a project folder with a new manifest.</summary>
    public static PackProject Create(string name, string author = null)
    {
        string folder = FreeFolder(name);
        var p = new PackProject { Folder = folder, Dir = ProjectDir(folder),
                                  Manifest = PackProject.NewManifest(name, author) };
        Directory.CreateDirectory(p.Dir);
        // Creation files no reading. On failure the empty folder stays behind.
        if (!Save(p, false, false)) return null;
        ProjectLog.Info($"[project] created '{name}' in {p.Dir}");
        return p;
    }

    /// <summary>Loads a project folder. A folder with only the 1.x project.json is migrated when `migrate` is allowed.</summary>
    public static PackProject Load(string folder, bool migrate = true)
    {
        string dir = ProjectDir(folder);
        string file = Path.Combine(dir, "manifest.json");
        try
        {
            if (!File.Exists(file))
            {
                if (migrate && File.Exists(Path.Combine(dir, "project.json")))
                    return Migration.Migrate(dir, folder);
                ProjectLog.Warn($"[project] '{folder}' has no manifest.json.");
                return null;
            }
            var m = JObject.Parse(File.ReadAllText(file));
            var p = new PackProject { Folder = folder, Dir = dir, Manifest = m };
            // A missing or non-array "npcs" becomes an empty array in memory only; the file
            // changes only on the next save.
            if (m["npcs"] is not JArray) m["npcs"] = new JArray();
            var editor = p.Editor;
            if (editor["formatVersion"] == null) editor["formatVersion"] = PackProject.FormatVersion;
            return p;
        }
        catch (Exception e) { ProjectLog.Error($"[project] loading '{folder}' failed: {e.Message}"); return null; }
    }

    /// <summary>Writes manifest.json atomically and, when `snapshot` is set, files a reading in the history.</summary>
    public static bool Save(PackProject p, bool snapshot = true, bool forceSnapshot = false)
    {
        if (p?.Manifest == null) { ProjectLog.Error("[project] save called without a project."); return false; }
        try
        {
            Directory.CreateDirectory(p.Dir);
            string json = p.Manifest.ToString(Formatting.Indented);
            WriteAtomic(Path.Combine(p.Dir, "manifest.json"), json);
            // The reading is filed only after manifest.json is written. If filing throws, Save
            // returns false even though the manifest is already on disk.
            if (snapshot) Snapshot(p.Dir, json, forceSnapshot);
            return true;
        }
        catch (Exception e) { ProjectLog.Error($"[project] saving '{p.Folder}' failed: {e.Message}"); return false; }
    }

    /// <summary>Writes through a temp file and then replaces the target, so a mid-write cut-out leaves the old file rather than a half-written one.</summary>
    public static void WriteAtomic(string path, string text)
    {
        // The temp file sits beside the target, so the replace stays on one volume. A leftover
        // .tmp from an earlier cut-out is simply overwritten.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        // A null backup name means no backup copy is kept.
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    /// <summary>Files one reading under .personify/history/, named for its time (yyyyMMdd-HHmmss-fff, so the file sort is the time sort). Unless forced, a save closer to the last reading than HistorySpacingSeconds replaces that reading, and a save equal to it adds nothing. Over HistoryLimit readings, the oldest go.</summary>
    static void Snapshot(string dir, string json, bool force)
    {
        string history = HistoryDir(dir);
        Directory.CreateDirectory(history);
        var existing = new List<string>(Directory.GetFiles(history, "*.json"));
        existing.Sort(StringComparer.Ordinal);
        // A save that equals the last reading lands no new one.
        if (!force && existing.Count > 0)
        {
            // The spacing is measured from the last reading's write time, which every overwrite
            // moves. Saves at 12:00:00, 12:00:30 and 12:01:10 all land in one reading; a new one
            // comes only after a 60 s pause.
            var last = File.GetLastWriteTimeUtc(existing[existing.Count - 1]);
            if ((DateTime.UtcNow - last).TotalSeconds < HistorySpacingSeconds)
            {
                // Within the spacing, the reading is overwritten even if its content is equal.
                File.WriteAllText(existing[existing.Count - 1], json);
                return;
            }
            if (File.ReadAllText(existing[existing.Count - 1]) == json) return;
        }
        // Two forced readings in one millisecond would share a name; the later one takes the next
        // free millisecond.
        DateTime at = DateTime.UtcNow;
        while (File.Exists(Path.Combine(history, at.ToString("yyyyMMdd-HHmmss-fff") + ".json"))) at = at.AddMilliseconds(1);
        string stamp = at.ToString("yyyyMMdd-HHmmss-fff");
        File.WriteAllText(Path.Combine(history, stamp + ".json"), json);
        existing.Add(Path.Combine(history, stamp + ".json"));
        // Counts the new reading. With 51 files, only the oldest, existing[0], is deleted. A
        // failed delete is logged and left for the next save.
        for (int k = 0; k < existing.Count - HistoryLimit; k++)
            try { File.Delete(existing[k]); }
            catch (Exception e) { ProjectLog.Warn($"[project] old history entry {existing[k]} not deleted: {e.Message}"); }
    }

    /// <summary>Every entry of a project's history, newest first, with the date read off the file and the NPC count from inside it (an entry that does not read counts -1).</summary>
    public static List<HistoryEntry> History(PackProject p)
    {
        var list = new List<HistoryEntry>();
        string history = HistoryDir(p.Dir);
        if (!Directory.Exists(history)) return list;
        var files = new List<string>(Directory.GetFiles(history, "*.json"));
        files.Sort(StringComparer.Ordinal);
        foreach (var f in files)
        {
            int npcs = -1;
            // A reading without an "npcs" array counts 0; one that does not parse keeps -1.
            try { npcs = JObject.Parse(File.ReadAllText(f))["npcs"] is JArray a ? a.Count : 0; }
            catch (Exception e) { ProjectLog.Warn($"[project] history entry {f} unreadable: {e.Message}"); }
            list.Add(new HistoryEntry { id = Path.GetFileNameWithoutExtension(f),
                                        savedUtc = File.GetLastWriteTimeUtc(f), npcs = npcs });
        }
        // File names sort oldest first, so reversing gives newest first.
        list.Reverse();
        return list;
    }

    /// <summary>Sets a project back to one of its readings: the file is read first, then the current state is filed as a reading of its own and the old one becomes the file and a reading after it.</summary>
    public static bool Restore(PackProject p, string historyId)
    {
        // GetFileName drops any directory part of the id, so only files in the history folder can
        // be named.
        string path = Path.Combine(HistoryDir(p.Dir), Path.GetFileName(historyId) + ".json");
        if (!File.Exists(path)) { ProjectLog.Error($"[project] history entry '{historyId}' not found."); return false; }
        try
        {
            // Parsed before anything is written, so an unreadable entry leaves the project as it
            // was.
            var back = JObject.Parse(File.ReadAllText(path));
            // The forced reading keeps the current state even within the spacing; its result is
            // not checked.
            Save(p, true, true);
            p.Manifest = back;
            // The restored state is forced into a reading of its own too, so the saves that follow
            // within the spacing fold into it and not into the reading just filed.
            bool ok = Save(p, true, true);
            if (ok) ProjectLog.Info($"[project] '{p.Folder}' restored to {historyId}.");
            return ok;
        }
        catch (Exception e) { ProjectLog.Error($"[project] restoring '{historyId}' failed: {e.Message}"); return false; }
    }

    /// <summary>Removes the whole project folder.</summary>
    public static bool Delete(string folder)
    {
        try
        {
            string dir = ProjectDir(folder);
            // A folder that is already gone still counts as deleted.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            ProjectLog.Info($"[project] deleted '{folder}'.");
            return true;
        }
        catch (Exception e) { ProjectLog.Error($"[project] deleting '{folder}' failed: {e.Message}"); return false; }
    }

    /// <summary>Copies a file into a sub folder of the project, under a name that does not clash with a file of another size there. Returns the project relative path for the manifest, or null on failure.</summary>
    public static string ImportFile(PackProject p, string absolute, string sub)
    {
        try
        {
            if (!File.Exists(absolute)) { ProjectLog.Error($"[project] import: {absolute} does not exist."); return null; }
            string dir = Path.Combine(p.Dir, sub);
            Directory.CreateDirectory(dir);
            string name = Path.GetFileName(absolute);
            string target = Path.Combine(dir, name);
            int k = 1;
            // A same-named file of the same size is taken as the same file and overwritten.
            // Otherwise "face.png" becomes "face_1.png", then "face_2.png".
            while (File.Exists(target) && new FileInfo(target).Length != new FileInfo(absolute).Length)
            {
                target = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + "_" + k + Path.GetExtension(name));
                k++;
            }
            File.Copy(absolute, target, true);
            // Forward slashes for the manifest: sub "img\" with file "face_1.png" gives
            // "img/face_1.png".
            return sub.Replace('\\', '/').TrimEnd('/') + "/" + Path.GetFileName(target);
        }
        catch (Exception e) { ProjectLog.Error($"[project] import of {absolute} failed: {e.Message}"); return null; }
    }

    static readonly JsonSerializerSettings Indented = new JsonSerializerSettings { Formatting = Formatting.Indented };

    /// <summary>Serializes with indented formatting.</summary>
    public static string Serialize(object o) => JsonConvert.SerializeObject(o, Indented);
}
