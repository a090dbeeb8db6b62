/*
 * Converts a format-1 project into a format-2 pack on disk. ReadV1 parses project.json into an
 * NpcProject, and Convert builds the manifest JObject from it, with ConvertNpc handling each NPC.
 * Values the pack would not ship, such as a disabled behavior or backrooms block, or hidden
 * layers, go to the editor block of the NPC they belong to. Migrate copies project.json into the
 * editor folder before saving and deletes it only once ProjectFiles.Save reports success. Any
 * failure is logged and yields null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Personify.Editor;
using System;
using System.Collections.Generic;
using System.IO;

namespace Personify.Project
{
    /// <summary>
    /// Converts a format-1 project (project.json) into a format-2 pack. The v1 file is backed up to
    /// <pack>/.personify/project.v1.json; the pack keeps everything the v1 file held - data that only the editor
    /// understood (the appearance window, kept scale values, a parked behavior block) is stored next to its manifest
    /// equivalent instead of being dropped.
    /// </summary>
    public static class Migration
    {
        public const string V1File = "project.json";

        public static NpcProject ReadV1(string file)
        {
            // Any read or parse exception is logged and turned into null, so callers test the
            // result instead of catching.
            try { return JsonConvert.DeserializeObject<NpcProject>(File.ReadAllText(file)); }
            catch (Exception exc)
            {
                ProjectLog.Error("[migrate] " + file + " unreadable: " + exc.Message);
                return null;
            }
        }

        public static PackProject Migrate(string dir, string folder)
        {
            string v1File = Path.Combine(dir, V1File);
            NpcProject v1 = ReadV1(v1File);
            // An unreadable v1 file stops the migration before any folder or file is created.
            if (v1 == null) return null;

            try
            {
                PackProject p = new PackProject { Folder = folder, Dir = dir, Manifest = Convert(v1) };
                string editorDir = Path.Combine(dir, PackProject.EditorDir);
                Directory.CreateDirectory(editorDir);
                // The backup overwrites an earlier project.v1.json and is written before the save,
                // so it exists even if the save fails.
                File.Copy(v1File, Path.Combine(editorDir, "project.v1.json"), true);
                // On a failed save, project.json is not deleted.
                if (!ProjectFiles.Save(p, forceSnapshot: true)) return null;
                File.Delete(v1File);
                // The count comes from the v1 list, so it includes null drafts that Convert
                // skipped.
                ProjectLog.Info($"[migrate] '{folder}': {v1.Npcs?.Count ?? 0} NPC(s) moved to format 2; backup in {PackProject.EditorDir}/project.v1.json.");
                return p;
            }
            catch (Exception exc)
            {
                ProjectLog.Error("[migrate] '" + folder + "' failed, project left as it was: " + exc.Message);
                return null;
            }
        }

        // ---- conversion --------------------------------------------------

        public static JObject Convert(NpcProject v1)
        {
            // NewManifest already fills the editor block with defaults. The `??` fallbacks below
            // repeat those defaults, so a missing v1 value leaves them unchanged.
            JObject m = PackProject.NewManifest(v1.Name, v1.Author);
            // packId and autoRegister are written only when set, so unset v1 values stay absent
            // from the manifest.
            if (!string.IsNullOrWhiteSpace(v1.PackId)) m["packId"] = v1.PackId;
            if (v1.AutoRegister.HasValue) m["autoRegister"] = v1.AutoRegister.Value;

            JObject ed = PackProject.EditorBlock(m);
            ed["modVersion"] = v1.ModVersion ?? "1.0.0";
            ed["description"] = v1.Description ?? "";
            ed["websiteUrl"] = v1.WebsiteUrl ?? "";
            ed["license"] = v1.License ?? "All rights reserved";
            if (!string.IsNullOrWhiteSpace(v1.IconSource)) ed["iconSource"] = v1.IconSource;

            JArray npcs = (JArray)m["npcs"];
            // A null NPC list counts as empty. Null drafts are skipped, so the npcs array can be
            // shorter than the v1 list.
            foreach (NpcDraft d in v1.Npcs ?? new List<NpcDraft>())
                if (d != null) npcs.Add(ConvertNpc(v1.Name, d));
            return m;
        }

        private static JObject ConvertNpc(string packName, NpcDraft d)
        {
            // the id is pinned from the pack and NPC names
            JObject n = new JObject { ["id"] = Ids.Make(packName, d.Name), ["name"] = d.Name };
            if (!string.IsNullOrWhiteSpace(d.SaveId)) n["saveId"] = d.SaveId;

            JObject ed = PackProject.EditorBlock(n);   // everything only this mod understands

            AppearanceDraft a = d.Appearance ?? new AppearanceDraft();
            JArray hidden = new JArray();
            // FromDraft also fills `hidden`. That list is stored only when it has entries.
            n["appearance"] = LookJson.FromDraft(a, hidden);
            if (hidden.Count > 0) ed["hiddenLayers"] = hidden;
            // The flag is written only when eyelids do not follow the skin, so its absence means
            // they do.
            if (!a.EyelidFollowsSkin) ed["eyelidsCustom"] = true;

            // behavior: a draft with Enabled == false ships no behavior block, so the kept values go to the
            // editor block.
            BehaviorDraft b = d.Behavior;
            if (b != null)
            {
                JObject bj = new JObject
                {
                    ["aggression"] = b.Aggression, ["maxHealth"] = b.MaxHealth, ["scale"] = b.Scale, ["conversation"] = b.Conversation,
                };
                // The same four values either ship as the behavior block or are parked under
                // behaviorOff, never both.
                if (b.Enabled) n["behavior"] = bj;
                else ed["behaviorOff"] = bj;
            }

            // Null and JSON-null sections are skipped rather than written as null. Deep clones
            // keep the manifest from sharing tokens with the draft.
            Copy(n, "spawn", d.Spawn);
            Copy(n, "contact", d.Contact);
            Copy(n, "relationships", d.Relationships);
            Copy(n, "customer", d.Customer);
            Copy(n, "dealer", d.Dealer);
            Copy(n, "inventory", d.Inventory);
            Copy(n, "schedule", d.Schedule);

            BackroomsDraft br = d.Backrooms;
            if (br != null)
            {
                JObject bj = new JObject
                {
                    ["archetype"] = br.Archetype, ["tierMin"] = br.TierMin, ["tierMax"] = br.TierMax,
                    ["biomes"] = new JArray(SplitCsv(br.Biomes)),
                    ["weight"] = br.Weight, ["maxAlive"] = br.MaxAlive, ["hostile"] = br.Hostile,
                    ["ambient"] = br.Ambient, ["spawnCooldown"] = br.SpawnCooldown,
                };
                // Only an enabled draft creates the extensions object, which then holds just the
                // backrooms entry.
                if (br.Enabled) n["extensions"] = new JObject { ["backrooms"] = bj };   // shipped: goes into the pack
                else ed["backroomsOff"] = bj;                                           // kept in the editor block
            }
            return n;
        }

        private static void Copy(JObject o, string key, JToken t)
        {
            if (t != null && t.Type != JTokenType.Null) o[key] = t.DeepClone();
        }

        private static IEnumerable<string> SplitCsv(string csv)
        {
            // A null or blank string yields no items, so biomes becomes an empty array. For
            // example, " a, ,b" yields "a" and "b".
            if (string.IsNullOrWhiteSpace(csv)) yield break;
            foreach (string s in csv.Split(','))
                if (s.Trim().Length > 0) yield return s.Trim();
        }
    }
}
