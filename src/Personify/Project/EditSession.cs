using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Personify.Project
{
    // The loaded project as editable data: its manifest JSON, the undo/redo stacks over that text, and the autosave timer.
    //
    // Edits go through Set/Unset/Apply, which write fields on the manifest (or on NPC entries) and
    // snapshot the whole document. Undo/redo install a snapshot back through Replace. Rapid edits of
    // the SAME fields on the same targets coalesce into one undo step.
    //
    // Serialization is compact over the JToken tree, so snapshots compare by plain string comparison.
    //
    // Saving is debounced automatic: Tick() flushes the project to disk once SaveDelay seconds have passed
    // since the last edit. Save failure keeps the session dirty and the next tick retries - nothing is silently lost.
    public sealed class EditSession
    {
        /// <summary>
        /// Beyond 200 undo snapshots, the oldest is dropped.
        /// </summary>
        const int UndoLimit = 200;
        public const double SaveDelay = 0.8;

        public PackProject Project { get; private set; }

        readonly List<string> _undo = new List<string>();
        readonly List<string> _redo = new List<string>();
        string _last;
        string _lastGroup;
        double _lastEditAt;

        /// <summary>
        /// _dirtySince records the first unsaved change, and _dirtySinceLast the latest one, which
        /// the autosave delay counts from.
        /// </summary>
        double _dirtySince = -1;   // -1 while clean
        double _dirtySinceLast;

        public EditSession(PackProject p)
        {
            Project = p;
            // Baseline snapshot, so the first undo can return to the document as loaded.
            _last = Serialize();
        }

        public bool CanUndo => _undo.Count > 0;
        public bool CanRedo => _redo.Count > 0;
        public bool Dirty => _dirtySince >= 0;

        // Compact text of the whole manifest; equal documents give equal strings.
        string Serialize() => Project.Manifest.ToString(Newtonsoft.Json.Formatting.None);

        // Sets one field on every target NPC (null ids = the project's manifest). Returns how many targets changed.
        public int Set(IReadOnlyList<string> ids, string path, JToken value, double now)
            => Apply(ids, new[] { new FieldChange { Path = path, Value = value } }, now);

        public int Unset(IReadOnlyList<string> ids, string path, double now)
            => Apply(ids, new[] { new FieldChange { Path = path, Unset = true } }, now);

        // Several fields together as ONE edit - a preset sets a whole set and must coalesce into a single undo step.
        // Null/empty `ids` targets the manifest itself. Returns how many field/target pairs changed.
        public int Apply(IReadOnlyList<string> ids, IReadOnlyList<FieldChange> changes, double now)
        {
            int n = 0;
            var paths = new List<string>();
            foreach (var fc in changes)
            {
                // Null entries are skipped, but the rest of the batch still applies.
                if (fc == null) continue;
                string path = PackPath(ids, fc.Path);
                paths.Add(path);
                foreach (var t in Targets(ids))
                    if (fc.Unset ? JsonPath.Unset(t, path) : JsonPath.Set(t, path, fc.Value)) n++;
            }
            // A batch that changed nothing records no undo step and does not mark the session
            // dirty.
            if (n > 0) Edited(string.Join("+", paths), ids, now);
            return n;
        }

        // Manifest-level edits named "editor.*" are stored under the "personify.*" root;
        // NPC-targeted edits keep their path.
        static string PackPath(IReadOnlyList<string> ids, string path)
        {
            if (ids != null && ids.Count > 0) return path;
            if (path == null || !path.StartsWith("editor.", StringComparison.Ordinal)) return path;
            // "editor.theme" becomes "personify.theme".
            return "personify" + path.Substring("editor".Length);
        }

        // Changes made outside the JSON path helpers ride the same undo/redo + autosave path through this:
        // the snapshot is taken after running them.
        public void Change(string what, Action change, double now)
        {
            change();
            // The group key includes now, so two Change calls merge only when given the same now
            // value.
            Edited("#" + what + "#" + now, null, now);
        }

        IEnumerable<JObject> Targets(IReadOnlyList<string> ids)
        {
            if (ids == null || ids.Count == 0) { yield return Project.Manifest; yield break; }
            foreach (var id in ids)
            {
                var t = Project.FindNpc(id);
                if (t != null) yield return t;
                else ProjectLog.Warn($"[edit] NPC '{id}' is not in '{Project.Folder}' - edit skipped for it.");
            }
        }

        void Edited(string path, IReadOnlyList<string> ids, double now)
        {
            string cur = Serialize();
            // Also returns when the document ends up equal to the last snapshot: no undo step,
            // redo kept, not dirty.
            if (cur == _last) return;                                       // the change undid itself

            // The same fields on the same targets edited again within a second join the previous undo step.
            string group = path + "|" + (ids == null ? "" : string.Join(",", ids));
            // The previous snapshot is pushed unless this edit repeats the last group less than 1
            // s after the previous edit. The window restarts with each edit, so a steady burst
            // under 1 s apart stays one undo step that returns to the state before the burst.
            if (!(group == _lastGroup && now - _lastEditAt < 1.0 && _undo.Count > 0))
            {
                _undo.Add(_last);
                if (_undo.Count > UndoLimit) _undo.RemoveAt(0);
            }
            // Any recorded edit discards the redo history.
            _redo.Clear();
            _last = cur;
            _lastGroup = group;
            _lastEditAt = now;
            if (_dirtySince < 0) _dirtySince = now;
            _dirtySinceLast = now;
        }

        // Returns false when there was nothing to step to.
        public bool Undo(double now) => Step(_undo, _redo, now);
        public bool Redo(double now) => Step(_redo, _undo, now);

        bool Step(List<string> from, List<string> to, double now)
        {
            if (from.Count == 0) return false;
            string target = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            // The current snapshot goes onto the opposite stack, so each step can be stepped back.
            to.Add(_last);
            Replace(target);
            // The next edit after an undo or redo always starts a new undo step instead of
            // merging.
            _lastGroup = null;
            // A restored snapshot still has to reach disk, so undo and redo mark the session
            // dirty.
            if (_dirtySince < 0) _dirtySince = now;
            _dirtySinceLast = now;
            return true;
        }

        // Installs a document snapshot as the whole manifest. Mutates the manifest object IN PLACE,
        // so other holders of the same object see the change.
        public void Replace(string manifestJson)
        {
            var doc = JObject.Parse(manifestJson);
            Project.Manifest.RemoveAll();
            foreach (var prop in doc.Properties()) Project.Manifest.Add(prop.Name, prop.Value);
            // Re-serialized from the installed manifest so the next comparison in Edited uses the
            // same form.
            _last = Serialize();
        }

        // Called each frame by the caller: true if this tick flushed successfully.
        public bool Tick(double now)
        {
            if (_dirtySince < 0) return false;
            // Each edit pushes the save back: edits at 10.0 and 10.5 save on the first tick at or
            // after 11.3.
            if (now - _dirtySinceLast < SaveDelay) return false;
            return Flush();
        }

        // Save now if dirty. True when clean afterwards.
        public bool Flush()
        {
            if (_dirtySince < 0) return true;
            bool ok = ProjectFiles.Save(Project, true, false);
            // After a failed save _dirtySinceLast is left as it was, so every following Tick
            // retries.
            if (ok) _dirtySince = -1;
            else ProjectLog.Error("[edit] '" + Project.Folder + "' could not be saved - the edits stay in memory and are retried.");
            return ok;
        }
    }

    // One field change: set Path to Value, or remove Path when Unset is true.
    public sealed class FieldChange
    {
        public string Path;
        public JToken Value;    // cloned before it is written, so one value object is safe to use twice
        public bool Unset;
    }

    // Dotted JSON-path access for manifest editing. Paths are split on '.' only;
    // a numeric segment indexes an array ("npcs.0.id"). Every failure logs one explicit line and returns false.
    public static class JsonPath
    {
        // Creates missing (or null) containers along the way. A node that cannot hold the next key
        // makes the write fail with a warning rather than being replaced.
        public static bool Set(JObject root, string path, JToken value)
        {
            var seg = Split(path);
            if (seg == null) return false;
            JToken cursor = root;
            // The first container made on the way is hung in only after the value is written, so
            // a write that fails leaves the document as it was.
            JToken top = null, topParent = null;
            string topKey = null;
            for (int i = 0; i < seg.Length - 1; i++)
            {
                var key = seg[i];
                var next = Child(cursor, key);
                // A JSON null along the path counts as missing and is replaced by a container.
                if (next == null || next.Type == JTokenType.Null)
                {
                    // The next segment picks the container. On {}, "npcs.0.id" produces
                    // {"npcs":[{"id":value}]}.
                    next = IsIndex(seg[i + 1]) ? (JToken)new JArray() : new JObject();
                    if (top == null) { top = next; topParent = cursor; topKey = key; }
                    else if (!Put(cursor, key, next)) return false;
                }
                cursor = next;
            }
            var leaf = Child(cursor, seg[seg.Length - 1]);
            // A null value writes JSON null; removing a field needs Unset.
            var v = value ?? JValue.CreateNull();
            // Writing an equal value returns false, so it does not count as a change.
            if (leaf != null && JToken.DeepEquals(leaf, v)) return false;         // nothing changed
            // Cloning leaves the caller's token unattached, so the same value can go to several
            // targets.
            return Put(cursor, seg[seg.Length - 1], v.DeepClone()) && (top == null || Put(topParent, topKey, top));
        }

        // Removes a property / array element. Removing a missing path is not an error (returns false).
        public static bool Unset(JObject root, string path)
        {
            var seg = Split(path);
            if (seg == null) return false;
            JToken cursor = root;
            for (int i = 0; i < seg.Length - 1; i++)
            {
                cursor = Child(cursor, seg[i]);
                if (cursor == null) return false;
            }
            var key = seg[seg.Length - 1];
            // JObject.Remove returns false when the key is absent.
            if (cursor is JObject o) return o.Remove(key);
            if (cursor is JArray a && int.TryParse(key, out int idx) && idx >= 0 && idx < a.Count)
            {
                // Later elements shift down one index.
                a.RemoveAt(idx);
                return true;
            }
            return false;
        }

        public static JToken Get(JObject root, string path)
        {
            var seg = Split(path);
            if (seg == null) return null;
            JToken cursor = root;
            foreach (var key in seg)
            {
                cursor = Child(cursor, key);
                if (cursor == null) return null;
            }
            return cursor;
        }

        static string[] Split(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) { ProjectLog.Warn("[edit] empty field path - edit skipped."); return null; }
            // There is no escaping, so a key containing '.' cannot be addressed.
            var seg = path.Split('.');
            foreach (var s in seg)
                if (s.Length == 0) { ProjectLog.Warn($"[edit] field path '{path}' has an empty part - edit skipped."); return null; }
            return seg;
        }

        /// <summary>
        /// A negative number is not an index; Set then creates an object keyed by it.
        /// </summary>
        static bool IsIndex(string s) => int.TryParse(s, out int i) && i >= 0;

        static JToken Child(JToken node, string key)
        {
            if (node is JObject o) return o[key];
            if (node is JArray a && int.TryParse(key, out int i) && i >= 0 && i < a.Count) return a[i];
            return null;
        }

        // An array index equal to the list's length appends; anything further is refused.
        static bool Put(JToken node, string key, JToken value)
        {
            // On an object, a numeric key such as "0" becomes a property name.
            if (node is JObject o) { o[key] = value; return true; }
            if (node is JArray a && int.TryParse(key, out int i) && i >= 0)
            {
                if (i < a.Count) a[i] = value;
                else if (i == a.Count) a.Add(value);
                else { ProjectLog.Warn($"[edit] index {i} is past the end of a list of {a.Count} - edit skipped."); return false; }
                return true;
            }
            ProjectLog.Warn($"[edit] '{key}' cannot be set on a {node?.Type.ToString() ?? "missing"} value - edit skipped.");
            return false;
        }
    }

    // Result of an install.
    public sealed class InstallResult
    {
        public bool ok;
        public string code;
        public string path;
        public string text;
    }
}
