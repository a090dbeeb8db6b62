/*
 * Converts a format 1 project into a format 2 pack manifest and writes it into the same folder.
 * Migrate reads the old file through ReadV1 and builds the manifest through Convert, which is pure
 * JSON mapping: ConvertNpc does each NPC and leans on Copy and SplitCsv. Migrate then copies the
 * old file into the editor directory, saves, and only after that removes project.json. Every
 * failure is logged and returned as null instead of thrown.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Personify.Editor;
using IO = System.IO;

namespace Personify.Project
{
    /// <summary>
    /// Conversion of format 1 projects (projects/&lt;name&gt;/project.json, typed
    /// draft JSON) into format 2 packs, one folder at a time. A copy of the old
    /// file is kept under .personify/project.v1.json; the original is deleted
    /// only once the new manifest.json has been saved.
    /// </summary>
    public static class Migration
    {
        /// <summary>v1 file name.</summary>
        public const string V1File = "project.json";

        /// <summary>
        /// Reads a v1 project file without validating it.
        /// </summary>
        public static NpcProject ReadV1(string file)
        {
            // Any read or parse exception becomes a logged null, so callers test for null rather
            // than catching.
            try
            {
                NpcProject p = JsonConvert.DeserializeObject<NpcProject>(IO.File.ReadAllText(file));
                return p;
            }
            catch (Exception e)
            {
                ProjectLog.Error("[migrate] " + file + " unreadable: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Converts one project folder. Afterwards the folder has a
        /// manifest.json, holds a copy of the v1 file under
        /// .personify/project.v1.json and no longer holds project.json.
        /// </summary>
        public static PackProject Migrate(string dir, string folder)
        {
            string v1File = IO.Path.Combine(dir, V1File);
            NpcProject v1 = ReadV1(v1File);
            // Nothing on disk has been touched yet when the old file is unreadable.
            if (v1 == null) return null;
            try
            {
                PackProject p = new PackProject { Folder = folder, Dir = dir, Manifest = Convert(v1) };
                string editor = IO.Path.Combine(dir, PackProject.EditorDir);
                IO.Directory.CreateDirectory(editor);
                // The copy is made before Save writes anything, and overwrite is on so a repeated
                // run replaces an earlier copy.
                IO.File.Copy(v1File, IO.Path.Combine(editor, "project.v1.json"), true);
                // When Save reports failure, project.json stays next to the copy.
                if (!ProjectFiles.Save(p, stampIds: true, makeBackup: true)) return null;
                IO.File.Delete(v1File);
                ProjectLog.Info("[migrate] '" + folder + "': " + (v1.Npcs == null ? 0 : v1.Npcs.Count)
                    + " NPC(s) moved to format 2; backup in " + PackProject.EditorDir + "/project.v1.json.");
                return p;
            }
            catch (Exception e)
            {
                // Exceptions from converting, copying, saving or deleting all end here and give
                // null.
                ProjectLog.Error("[migrate] '" + folder + "' failed, project left as it was: " + e.Message);
                return null;
            }
        }

        /// <summary>The mapping itself, independent of the filesystem.</summary>
        public static JObject Convert(NpcProject v1)
        {
            JObject m = PackProject.NewManifest(v1.Name, v1.Author);
            // A blank or whitespace PackId and an unset AutoRegister leave those keys out of the
            // manifest entirely.
            if (!string.IsNullOrWhiteSpace(v1.PackId)) m["packId"] = v1.PackId;
            if (v1.AutoRegister.HasValue) m["autoRegister"] = v1.AutoRegister.Value;
            JObject e = PackProject.EditorBlock(m);
            // These fallbacks match what NewManifest already wrote, so a missing v1 value leaves
            // the default in place.
            e["modVersion"] = v1.ModVersion ?? "1.0.0";
            e["description"] = v1.Description ?? "";
            e["websiteUrl"] = v1.WebsiteUrl ?? "";
            e["license"] = v1.License ?? "All rights reserved";
            if (!string.IsNullOrWhiteSpace(v1.IconSource)) e["iconSource"] = v1.IconSource;
            JArray np = (JArray)m["npcs"];
            // A null NPC list counts as empty, and null entries are skipped.
            foreach (NpcDraft d in v1.Npcs ?? new List<NpcDraft>())
                if (d != null) np.Add(ConvertNpc(v1.Name, d));
            return m;
        }

        private static JObject ConvertNpc(string packName, NpcDraft d)
        {
            JObject n = new JObject { ["id"] = Ids.Make(packName, d.Name), ["name"] = d.Name };
            if (!string.IsNullOrWhiteSpace(d.SaveId)) n["saveId"] = d.SaveId;
            JObject edit = PackProject.EditorBlock(n);

            AppearanceDraft ap = d.Appearance ?? new AppearanceDraft();
            JArray hidden = new JArray();
            // hidden is passed in to collect layers and is stored in the editor block only when it
            // ends up non-empty.
            n["appearance"] = LookJson.FromDraft(ap, hidden);
            if (hidden.Count > 0) edit["hiddenLayers"] = hidden;
            if (!ap.EyelidFollowsSkin) edit["eyelidsCustom"] = true;

            if (d.Behavior != null)
            {
                JObject b = new JObject
                {
                    ["aggression"] = d.Behavior.Aggression,
                    ["maxHealth"] = d.Behavior.MaxHealth,
                    ["scale"] = d.Behavior.Scale,
                    ["conversation"] = d.Behavior.Conversation,
                };
                // A disabled behavior is parked as behaviorOff inside the editor block.
                // InstallManifest strips that block, so the installed pack has no behavior while
                // reopening the project keeps the values.
                if (d.Behavior.Enabled) n["behavior"] = b; else edit["behaviorOff"] = b;
            }

            Copy(n, "spawn", d.Spawn);
            Copy(n, "contact", d.Contact);
            Copy(n, "relationships", d.Relationships);
            Copy(n, "customer", d.Customer);
            Copy(n, "dealer", d.Dealer);
            Copy(n, "inventory", d.Inventory);
            Copy(n, "schedule", d.Schedule);

            if (d.Backrooms != null)
            {
                JObject b = new JObject
                {
                    ["archetype"] = d.Backrooms.Archetype,
                    ["tierMin"] = d.Backrooms.TierMin,
                    ["tierMax"] = d.Backrooms.TierMax,
                    ["biomes"] = new JArray(SplitCsv(d.Backrooms.Biomes)),
                    ["weight"] = d.Backrooms.Weight,
                    ["maxAlive"] = d.Backrooms.MaxAlive,
                    ["hostile"] = d.Backrooms.Hostile,
                    ["ambient"] = d.Backrooms.Ambient,
                    ["spawnCooldown"] = d.Backrooms.SpawnCooldown,
                };
                // Disabled Backrooms settings are kept the same way, under backroomsOff, and only
                // enabled ones reach extensions.
                if (d.Backrooms.Enabled)
                    n["extensions"] = new JObject { ["backrooms"] = b };
                else
                    edit["backroomsOff"] = b;
            }
            return n;
        }

        private static void Copy(JObject o, string key, JToken t)
        {
            // Both a C# null and a JSON null token leave the key absent rather than writing null.
            // DeepClone keeps the manifest from sharing tokens with the draft.
            if (t == null || t.Type == JTokenType.Null) return;
            o[key] = t.DeepClone();
        }

        private static IEnumerable<string> SplitCsv(string csv)
        {
            // Entries are trimmed and empty ones dropped, so " a, ,b " yields "a" and "b", and
            // null or blank input yields nothing.
            if (string.IsNullOrWhiteSpace(csv)) yield break;
            foreach (string s in csv.Split(','))
                if (s.Trim().Length > 0) yield return s.Trim();
        }
    }
}
