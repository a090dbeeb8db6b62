using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Personify.Editor;
using Personify.Project;

namespace Personify.Host
{
    /// The vanilla NPCs Personnel found: show them, copy them from, replace them.
    ///
    /// Personnel finds them in the running game (GameData->TemplatesFile) - Personify ships no
    /// copy of the game's data.
    internal static class TemplatesBridge
    {
        private const string CardsApi = "Personnel.Cards.CardsApi";

        internal static bool PersonnelReady
        {
            // The same method SetCardTarget needs, so "ready" means card targets can be set.
            get { return GameData.PersonnelMethod(CardsApi, "SetReplacement") != null; }
        }

        internal static JObject List()
        {
            var list = GameData.Templates();
            var npcs = new JArray();
            // A null list still answers ok:true, with "available" false and an empty "npcs" array.
            if (list != null)
                foreach (var t in list)
                    npcs.Add(new JObject
                    {
                        ["id"] = t.id, ["name"] = t.name, ["role"] = t.role, ["region"] = t.region,
                        ["blocked"] = t.blocked, ["replacedBy"] = t.replacedBy,
                    });
            return new JObject
            {
                ["ok"] = true, ["available"] = list != null, ["personnelReady"] = PersonnelReady,
                ["npcs"] = npcs,
            };
        }

        internal static Templates.Entry Find(string id)
        {
            // Null when the game's templates are unavailable. Ids match ignoring case.
            var entry = GameData.Templates()?.FirstOrDefault(
                t => string.Equals(t.id, id, System.StringComparison.OrdinalIgnoreCase));
            if (entry == null)
                Core.Log.Warning($"[template] '{id}' is not in {GameData.TemplatesFile} - load a save with Personnel 2.6+ first.");
            return entry;
        }

        /// The copy that lands in a project: the vanilla NPC with its appearance paths in
        /// project-file form. Null if the id is unknown or a blocked NPC would be replaced.
        internal static JObject CopyFrom(PackProject p, string id, string name, bool replace)
        {
            var entry = Find(id);
            if (entry == null) return null;
            // The block applies only to replacing. Copying a blocked NPC as a new one is allowed.
            if (replace && !string.IsNullOrEmpty(entry.blocked))
            {
                Core.Log.Warning($"[template] '{id}' cannot be replaced: {entry.blocked}.");
                return null;
            }
            // Cloned so the path rewrite below leaves entry.npc untouched.
            var src = (JObject)entry.npc.DeepClone();
            if (src["appearance"] is JObject ap) CanonicalPaths(ap);
            // A replacement keeps the vanilla name and id. A new NPC takes the given name, no id,
            // and the game's hints.
            var copy = Templates.Copy(p, src,
                replace ? entry.name : name,
                replace ? entry.id : null,
                entry.id,
                replace ? null : GameData.Hints());
            Core.Log.Msg($"[template] '{copy["id"]}' copied from vanilla '{entry.id}' ({entry.role}){(replace ? ", replaces it" : "")}.");
            return copy;
        }

        /// Paths in project-file form, through the path catalogue.
        private static void CanonicalPaths(JObject a)
        {
            var hp = (string)a["hairPath"];
            // Null or empty paths stay as they are.
            if (hp != null && hp.Length > 0)
                a["hairPath"] = PathCatalog.PathOf(hp);
            // Only these three arrays are rewritten. Array items that are not objects are skipped.
            foreach (var k in new[] { "faceLayers", "bodyLayers", "accessories" })
                if (a[k] is JArray arr)
                    foreach (var o in arr.OfType<JObject>())
                    {
                        var p = (string)o["path"];
                        if (p != null && p.Length > 0) o["path"] = PathCatalog.PathOf(p);
                    }
        }

        /// <summary>
        /// A project that edits the game's own NPC ("Edit &lt;name&gt;") contains exactly that NPC.
        /// An NPC that may not be replaced answers with the reason.
        /// </summary>
        internal static JObject EditVanilla(string id)
        {
            var entry = Find(id);
            if (entry == null) return Calls.Fail("template_missing");
            // Checked here so the answer carries the reason; CopyFrom would only return null,
            // which reads as template_missing.
            if (!string.IsNullOrEmpty(entry.blocked)) { var bad = Calls.Fail("replace_blocked"); bad["text"] = entry.blocked; return bad; }

            var p = ProjectFiles.Create(entry.name);
            if (p == null) return Calls.Fail("create_failed");
            var copy = CopyFrom(p, id, null, replace: true);
            if (copy == null) return Calls.Fail("template_missing");
            p.Npcs.Add(copy);
            if (!ProjectFiles.Save(p)) return Calls.Fail("create_failed");
            Core.Log.Msg($"[template] project '{p.Folder}' edits vanilla '{id}'.");
            return new JObject { ["ok"] = true, ["folder"] = p.Folder };
        }

        /// <summary>A fresh project around a copy of that template.</summary>
        internal static JObject NewFromTemplate(string id, string name)
        {
            var entry = Find(id);
            if (entry == null) return Calls.Fail("template_missing");
            // A blank name falls back to the vanilla name, and that one value names both the
            // project and the copied NPC.
            var packName = string.IsNullOrWhiteSpace(name) ? entry.name : name.Trim();
            var p = ProjectFiles.Create(packName);
            if (p == null) return Calls.Fail("create_failed");
            var copy = CopyFrom(p, id, packName, replace: false);
            if (copy == null) return Calls.Fail("template_missing");
            p.Npcs.Add(copy);
            if (!ProjectFiles.Save(p)) return Calls.Fail("create_failed");
            return new JObject { ["ok"] = true, ["folder"] = p.Folder };
        }

        /// Personnel api 2.6 SetReplacement. The code passes through unchecked. ok:false with a
        /// clear code when Personnel is older than 2.6.
        internal static JToken SetCardTarget(string code, string target)
        {
            var m = GameData.PersonnelMethod(CardsApi, "SetReplacement");
            if (m == null)
            {
                Core.Log.Warning("[cards] setting a card target needs Personnel 2.6 or newer.");
                return Calls.Fail("personnel_too_old");
            }
            // A blank target is passed as null and logged as "none".
            var answer = (string)m.Invoke(null, new object[] { code, string.IsNullOrWhiteSpace(target) ? null : target });
            Core.Log.Msg($"[cards] card {code} target {(string.IsNullOrWhiteSpace(target) ? "none" : target)}: {answer}");
            JObject json;
            // A null or non-JSON answer throws here and becomes bad_answer.
            try { json = JObject.Parse(answer); }
            catch (System.Exception ex) { Core.Log.Error("[cards] target answer is not JSON (" + ex.Message + ")."); return Calls.Fail("bad_answer"); }
            // Personnel's codes become the editor's own; the browser words them.
            switch ((string)json["error"])
            {
                // Codes not listed here reach the editor unchanged.
                case "blocked":   json["error"] = "replace_blocked"; break;
                case "not_found": json["error"] = "card_not_found"; break;
                case "failed":    json["error"] = "target_failed";   break;
            }
            return json;
        }

        /// <summary>
        /// Personnel api 2.6 ReleaseTarget, once per replacing NPC: every target another pack still
        /// claims that this project now provides comes back as a report entry, which the editor shows.
        /// </summary>
        internal static JArray ReleaseOthers(PackProject p)
        {
            var taken = new JArray();
            var a = Installer.InstallName(p);
            // Looked up once. If it is missing, every replacing NPC logs a warning and nothing is
            // released.
            var m = GameData.PersonnelMethod(CardsApi, "ReleaseTarget");
            foreach (var o in p.Npcs.OfType<JObject>())
            {
                var target = PackProject.ReplacesOf(o);
                if (target == null) continue;
                if (m == null) { Core.Log.Warning($"[install] '{(string)o["id"]}' replaces '{target}', but this Personnel does not know replacements (2.6+ needed)."); continue; }
                try
                {
                    // Each answer is a JSON array whose items are appended. A failure for one NPC
                    // is logged and the rest still run.
                    foreach (var item in JArray.Parse((string)m.Invoke(null, new object[] { target, a, (string)o["id"] })))
                        taken.Add(item);
                }
                catch (System.Exception ex) { Core.Log.Error("[install] releasing '" + target + "' from other packs failed: " + ex.Message); }
            }
            if (taken.Count > 0)
                Core.Log.Msg($"[install] '{p.Folder}' took over {taken.Count} replacement(s) from other packs.");
            return taken;
        }
    }
}
