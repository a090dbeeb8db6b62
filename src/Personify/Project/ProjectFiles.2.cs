/*
 * Keeps each project in its own folder under Root and handles listing, creating, loading, saving
 * with history, restoring, deleting and importing pictures. Save writes manifest.json through
 * WriteAtomic and can then hand the same text to Snapshot, which either merges it into the newest
 * history entry or adds a new one, then trims the oldest. Restore calls Save twice, so the states
 * before and after restoring both land in history. Root must be set before any call, since every
 * path is built from it. Most failures are logged through ProjectLog and reported as null or
 * false; WriteAtomic lets its exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Personify.Editor;

namespace Personify.Project
{
    /// <summary>
    /// One row of the project list; formatVersion is 2 for folders with manifest.json and 1 for
    /// folders holding only project.json, which are always shown as not_installed.
    /// </summary>
    public sealed class ProjectSummary
    {
        public string folder;
        public string name;
        public int npcs;
        public int formatVersion;
        public string install;       // not_installed / installed / modified / inactive — 라벨은 번역한다
    }

    public sealed class HistoryEntry
    {
        public string id;            // 파일 이름(타임스탬프) — restore에 그대로 넘긴다
        /// <summary>
        /// This is the file's last write time, not the time in its id; merged saves move it forward
        /// while the id keeps the time the entry was first written.
        /// </summary>
        public DateTime savedUtc;
        /// <summary>
        /// Reads 0 both when the entry has no NPCs and when it cannot be parsed or lacks an npcs
        /// array.
        /// </summary>
        public int npcs;
    }

    // 프로젝트 하나 = 폴더 하나. 읽기, 저장, 새로 만들기, 가져오기, 삭제, 내보내기를 여기 모은다.
    public static class ProjectFiles
    {
        /// <summary>
        /// When a new entry makes the count exceed this limit, Snapshot deletes the oldest files
        /// until this many remain.
        /// </summary>
        public const int HistoryLimit = 50;
        /// <summary>
        /// A save made less than this many seconds after the newest entry's write time overwrites
        /// that entry instead of adding a new one.
        /// </summary>
        public const double HistorySpacingSeconds = 60;

        /// <summary>
        /// ProjectDir combines folder names with this value as it stands, so it has to be set
        /// before anything is read or written.
        /// </summary>
        public static string Root { get; set; }

        public static string ProjectDir(string folder) => Path.Combine(Root, folder);

        // ---------- 목록 ----------

        public static List<ProjectSummary> List(Func<PackProject, string> installState = null)
        {
            var list = new List<ProjectSummary>();
            try
            {
                Directory.CreateDirectory(Root);
                // Folders holding neither manifest.json nor project.json are skipped. A v2 folder
                // whose manifest fails to load is left out, and Load runs with migrate false, so
                // listing never converts anything.
                foreach (var dir in Directory.GetDirectories(Root))
                {
                    var folder = Path.GetFileName(dir);
                    if (File.Exists(Path.Combine(dir, "manifest.json")))
                    {
                        var p = Load(folder, false);
                        // installState is consulted only for v2 projects; a null result from it
                        // also reads as not_installed.
                        if (p != null) list.Add(new ProjectSummary { folder = folder, name = p.Name, npcs = p.Npcs.Count, formatVersion = 2,
                            install = installState?.Invoke(p) ?? "not_installed" });
                    }
                    else if (File.Exists(Path.Combine(dir, "project.json")))
                    {
                        var v1 = Migration.ReadV1(Path.Combine(dir, "project.json"));
                        // A v1 folder is always listed, falling back to the folder name and 0 NPCs
                        // when ReadV1 returns null.
                        list.Add(new ProjectSummary { folder = folder, name = v1?.Name ?? folder, npcs = v1?.Npcs?.Count ?? 0, formatVersion = 1, install = "not_installed" });
                    }
                }
            }
            catch (Exception ex) { ProjectLog.Error("[project] listing " + Root + " failed: " + ex.Message); }
            // Sorting by name, ignoring case, also happens after an error, so a partial list still
            // comes back in order.
            list.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        // ---------- 폴더 ----------

        public static string Sanitize(string s)
        {
            // Every character other than a letter, digit, '-', '_' or space becomes '_', and outer
            // spaces are then trimmed; for example '  My/Pack?  ' gives 'My_Pack_'.
            if (string.IsNullOrWhiteSpace(s)) return "Untitled";
            var sb = new StringBuilder(s.Length);
            foreach (var c in s) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ' ' ? c : '_');
            var r = sb.ToString().Trim();
            return r.Length > 0 ? r : "Untitled";
        }

        public static string FreeFolder(string name)
        {
            var baseName = Sanitize(name);
            var folder = baseName;
            // Numbering starts at 2, so a second 'Pack' gets the folder 'Pack 2' and a third gets
            // 'Pack 3'; only existing folders are compared.
            for (var i = 2; Directory.Exists(ProjectDir(folder)); i++) folder = baseName + " " + i;
            return folder;
        }

        // ---------- 읽기 / 저장 ----------

        public static PackProject Create(string name, string author)
        {
            // Save runs with snapshots off, so a new project starts with no history entries.
            var folder = FreeFolder(name);
            var p = new PackProject { Folder = folder, Dir = ProjectDir(folder), Manifest = PackProject.NewManifest(name, author) };
            Directory.CreateDirectory(p.Dir);
            if (!Save(p, false, false)) return null;
            ProjectLog.Info($"[project] created '{name}' in {p.Dir}");
            return p;
        }

        public static PackProject Load(string folder, bool migrate = true)
        {
            var dir = ProjectDir(folder);
            var path = Path.Combine(dir, "manifest.json");
            try
            {
                // When migrate is false, as List uses it, a v1 folder returns null instead of
                // being converted.
                if (!File.Exists(path))
                {
                    if (migrate && File.Exists(Path.Combine(dir, "project.json"))) return Migration.Migrate(dir, folder);
                    ProjectLog.Warn($"[project] '{folder}' has no manifest.json.");
                    return null;
                }
                var manifest = JObject.Parse(File.ReadAllText(path));
                var p = new PackProject { Folder = folder, Dir = dir, Manifest = manifest };
                // A missing npcs value, or one that is not an array, becomes an empty array in
                // memory only, so later reads find an array; nothing reaches disk until the next
                // Save.
                if (manifest["npcs"] as JArray == null) manifest["npcs"] = new JArray();
                // 편집에만 붙는 표시.
                var ed = p.Editor;
                // Set only when absent, so a stored formatVersion is kept as it is.
                if (ed["formatVersion"] == null) ed["formatVersion"] = 2;
                return p;
            }
            catch (Exception ex) { ProjectLog.Error("[project] loading '" + folder + "' failed: " + ex.Message); return null; }
        }

        // 기록(history)에 남기고 디스크에 쓴다. 저장은 거의 매 입력마다 돌아가므로
        // 기록은 60초에 한 번, 같은 내용이면 남기지 않는다.
        public static bool Save(PackProject p, bool snapshot = true, bool forceSnapshot = false)
        {
            // A null project or manifest gives false without throwing. An error in the write gives
            // false before any snapshot is taken, while an error inside Snapshot also gives false
            // even though the manifest was already written.
            if (p?.Manifest == null) { ProjectLog.Error("[project] save called without a project."); return false; }
            try
            {
                Directory.CreateDirectory(p.Dir);
                // The same indented text goes to disk and to history, which lets Snapshot compare
                // entries as plain strings.
                var json = p.Manifest.ToString(Formatting.Indented);
                WriteAtomic(Path.Combine(p.Dir, "manifest.json"), json);
                if (snapshot) Snapshot(p.Dir, json, forceSnapshot);
                return true;
            }
            catch (Exception ex) { ProjectLog.Error("[project] saving '" + p.Folder + "' failed: " + ex.Message); return false; }
        }

        // 쓰다가 끊겨도 예전 파일은 그대로 남는다.
        public static void WriteAtomic(string path, string text)
        {
            // File.Replace swaps the finished temp file into place, but on a first save there is
            // nothing to replace, so Move is used instead. A .tmp file left over from an earlier
            // failed write is overwritten by WriteAllText.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        // ---------- 기록 ----------

        private static string HistoryDir(string dir) => Path.Combine(dir, ".personify", "history");

        private static void Snapshot(string dir, string json, bool force)
        {
            var h = HistoryDir(dir);
            Directory.CreateDirectory(h);
            // Ordinal order of the timestamp names is also time order, so the last file is the
            // newest and the first files are the oldest.
            var files = Directory.GetFiles(h, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToList();
            // force skips both the spacing merge and the unchanged check, so it always adds an
            // entry.
            if (!force && files.Count > 0)
            {
                // Merging rewrites the newest file and moves its write time forward. With saves at
                // 0 s, 30 s and 70 s, the 70 s save is only 40 s after the last write and merges
                // too, so steady editing keeps one entry until a full minute passes with no save.
                var last = File.GetLastWriteTimeUtc(files[files.Count - 1]);
                if ((DateTime.UtcNow - last).TotalSeconds < HistorySpacingSeconds)
                {
                    File.WriteAllText(files[files.Count - 1], json);   // 간격 안의 저장은 마지막 항목에 합친다
                    return;
                }
                if (File.ReadAllText(files[files.Count - 1]) == json) return;   // 바뀐 게 없으면 남기지 않는다
            }
            // Millisecond precision orders the entries; a forced snapshot in the same millisecond
            // as the last one takes the next free millisecond.
            var at = DateTime.UtcNow;
            while (File.Exists(Path.Combine(h, at.ToString("yyyyMMdd-HHmmss-fff") + ".json"))) at = at.AddMilliseconds(1);
            var id = at.ToString("yyyyMMdd-HHmmss-fff");
            File.WriteAllText(Path.Combine(h, id + ".json"), json);
            files.Add(Path.Combine(h, id + ".json"));
            // files already includes the new entry, so with 51 files only files[0] is deleted and
            // the newest 50 remain; a file that fails to delete is logged and gets another
            // deletion attempt on a later save.
            for (var i = 0; i < files.Count - HistoryLimit; i++)
                try { File.Delete(files[i]); } catch (Exception ex) { ProjectLog.Warn("[project] old history entry " + files[i] + " not deleted: " + ex.Message); }
        }

        public static List<HistoryEntry> History(PackProject p)
        {
            var list = new List<HistoryEntry>();
            var h = HistoryDir(p.Dir);
            if (!Directory.Exists(h)) return list;
            // Entries are listed newest first by name; an unreadable entry is still listed, with 0
            // NPCs.
            foreach (var f in Directory.GetFiles(h, "*.json").OrderByDescending(f => f, StringComparer.Ordinal))
            {
                int? count = null;
                try { count = (JObject.Parse(File.ReadAllText(f))["npcs"] as JArray)?.Count; }
                catch (Exception ex) { ProjectLog.Warn("[project] history entry " + f + " unreadable: " + ex.Message); }
                list.Add(new HistoryEntry { id = Path.GetFileNameWithoutExtension(f), savedUtc = File.GetLastWriteTimeUtc(f), npcs = count ?? 0 });
            }
            return list;
        }

        // 되돌리기도 하나의 기록으로 남긴다 — 지금 상태를 먼저 저장해 둔다.
        public static bool Restore(PackProject p, string historyId)
        {
            // Path.GetFileName strips any folder part from the id, so only a file lying directly
            // in the history folder can be chosen.
            var src = Path.Combine(HistoryDir(p.Dir), Path.GetFileName(historyId) + ".json");
            if (!File.Exists(src)) { ProjectLog.Error("[project] history entry '" + historyId + "' not found."); return false; }
            try
            {
                // The entry is parsed before anything is saved, so a corrupt entry fails without
                // touching the current manifest or history.
                var back = JObject.Parse(File.ReadAllText(src));
                // A forced save records the current state as an entry of its own, so the restore
                // can itself be undone from history.
                Save(p, true, true);
                p.Manifest = back;
                // The restored content is forced into an entry of its own, so later saves within
                // the spacing merge into it and not into the snapshot just taken.
                var ok = Save(p, true, true);
                if (ok) ProjectLog.Info($"[project] '{p.Folder}' restored to {historyId}.");
                return ok;
            }
            catch (Exception ex) { ProjectLog.Error("[project] restoring '" + historyId + "' failed: " + ex.Message); return false; }
        }

        // ---------- 삭제 ----------

        public static bool Delete(string folder)
        {
            try
            {
                var dir = ProjectDir(folder);
                // A folder that is already gone still counts as success; otherwise the whole tree,
                // history included, is removed.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                ProjectLog.Info("[project] deleted '" + folder + "'.");
                return true;
            }
            catch (Exception ex) { ProjectLog.Error("[project] deleting '" + folder + "' failed: " + ex.Message); return false; }
        }

        // ---------- 가져오기 ----------

        // 그림은 하위 폴더로 복사할 뿐, 읽지는 않는다.
        public static string ImportFile(PackProject p, string absolute, string sub)
        {
            try
            {
                if (!File.Exists(absolute)) { ProjectLog.Error("[project] import: " + absolute + " does not exist."); return null; }
                var dir = Path.Combine(p.Dir, sub);
                Directory.CreateDirectory(dir);
                var wanted = Path.GetFileName(absolute);
                var dest = Path.Combine(dir, wanted);
                // 같은 이름에 크기가 다른 파일이 있으면 뒤에 번호를 붙인다.
                for (var n = 1; File.Exists(dest) && new FileInfo(dest).Length != new FileInfo(absolute).Length; n++)
                    dest = Path.Combine(dir, Path.GetFileNameWithoutExtension(wanted) + "_" + n + Path.GetExtension(wanted));
                File.Copy(absolute, dest, true);
                // Returns a path relative to the project with forward slashes, the form
                // FileInProject resolves; sub 'faces\' with 'a.png' gives 'faces/a.png'.
                return sub.Replace('\\', '/').TrimEnd('/') + "/" + Path.GetFileName(dest);
            }
            catch (Exception ex) { ProjectLog.Error("[project] import of " + absolute + " failed: " + ex.Message); return null; }
        }

        // ---------- 공용 ----------

        private static readonly JsonSerializerSettings Indented = new JsonSerializerSettings { Formatting = Formatting.Indented };

        public static string Serialize(object o) => JsonConvert.SerializeObject(o, Indented);
    }

    // Debug.Log/Warning/Error와 같은 셋. 기본은 콘솔에 쓴다.
    public static class ProjectLog
    {
        /// <summary>
        /// These are public fields, so a host can replace any of the three writers, and the
        /// replacement is used from the next log call on.
        /// </summary>
        public static Action<string> Info = (string m) => Console.WriteLine("[info] " + m);
        public static Action<string> Warn = (string m) => Console.WriteLine("[warn] " + m);
        public static Action<string> Error = (string m) => Console.WriteLine("[error] " + m);
    }
}
