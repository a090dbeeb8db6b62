using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Personify.Project
{
    /// <summary>
    /// An editable package source: a folder that is a full Personnel pack (manifest.json + whatever it references)
    /// plus a ".personify" editor block the mod never reads. Holding the manifest as a JObject - instead of a flat
    /// draft that happens to have the same names - means every key the editor has no widget for still survives a save,
    /// which is what lets the editor work on any pack instead of only packs the editor wrote.
    /// </summary>
    public sealed class PackProject
    {
        public const int FormatVersion = 2;     // our own number, not the pack's schemaVersion
        public const int SchemaVersion = 3;     // what a new pack is authored against
        public const string ManifestFile = "manifest.json";
        public const string EditorKey = "personify";     // editor block nested in the manifest and in each NPC
        public const string EditorDir = ".personify";    // editor files that never ship

        /// <summary>the project's folder name.</summary>
        public string Folder { get; set; }

        /// <summary>the folder the files live in.</summary>
        public string Dir { get; set; }

        public JObject Manifest { get; set; }

        /// <summary>
        /// Falls back to the folder name when the manifest has no name. The setter writes straight
        /// into the manifest.
        /// </summary>
        public string Name { get => (string)Manifest["name"] ?? Folder; set => Manifest["name"] = value; }

        public JArray Npcs
        {
            get
            {
                JArray a = Manifest["npcs"] as JArray;
                // Reading Npcs can change the manifest: a missing or non-array "npcs" is replaced
                // by an empty array.
                if (a == null) { a = new JArray(); Manifest["npcs"] = a; }
                return a;
            }
        }

        /// <summary>The editor's own block. Reads whatever the manifest holds; creates one only on demand.</summary>
        public JObject Editor => EditorBlock(Manifest);

        /// <summary>
        /// A missing or non-object value under EditorKey is replaced by an empty object. Even a
        /// read through Editor adds the block.
        /// </summary>
        public static JObject EditorBlock(JObject owner)
        {
            JObject o = owner[EditorKey] as JObject;
            if (o == null) { o = new JObject(); owner[EditorKey] = o; }
            return o;
        }

        public JObject FindNpc(string id)
        {
            foreach (JToken t in Npcs)
                if (t is JObject o && string.Equals((string)o["id"], id, StringComparison.OrdinalIgnoreCase)) return o;
            return null;
        }

        /// <summary>
        /// Blank ids are skipped, and lookups ignore case to match FindNpc.
        /// </summary>
        public HashSet<string> NpcIds()
        {
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JToken t in Npcs) if (t is JObject o && !string.IsNullOrWhiteSpace((string)(o["id"] as JValue))) ids.Add((string)o["id"]);
            return ids;
        }

        // ---- construction -------------------------------------------------

        public static JObject NewManifest(string name, string author)
        {
            JObject m = new JObject { ["name"] = name };
            m["author"] = author ?? "";
            m["schemaVersion"] = SchemaVersion;
            m["npcs"] = new JArray();
            JObject ed = EditorBlock(m);
            ed["formatVersion"] = FormatVersion;
            ed["modVersion"] = "1.0.0";
            ed["description"] = "";
            ed["websiteUrl"] = "";
            ed["license"] = "All rights reserved";
            return m;
        }

        /// <summary>
        /// The manifest a pack ships: the editor block stripped (nothing of it may leak into files other mods read),
        /// and schemaVersion raised so the pack demands a Personnel new enough for every feature it uses.
        /// </summary>
        public JObject InstallManifest()
        {
            // Works on a clone so stripping the editor blocks leaves the live project untouched.
            JObject m = (JObject)Manifest.DeepClone();
            m.Remove(EditorKey);
            if (m["npcs"] is JArray a) foreach (JToken t in a) if (t is JObject o) o.Remove(EditorKey);
            // Example: schemaVersion 3 with one NPC that has a voice block becomes 4. A pack
            // declaring 5 stays 5. A missing value counts as 1 and becomes 3.
            int required = UsesSchema4(m) ? 4 : SchemaVersion;       // never lower a pack that already asks for what it uses
            if ((m["schemaVersion"]?.Value<int?>() ?? 1) < required) m["schemaVersion"] = required;
            // A missing or null autoRegister becomes true, while an explicit false is kept.
            if (m["autoRegister"] == null || m["autoRegister"].Type == JTokenType.Null) m["autoRegister"] = true;
            return m;
        }

        /// <summary>schema 4 is the replacement + voice block. A pack must not ask for less than the feature it ships.</summary>
        public static bool UsesSchema4(JObject manifest)
        {
            if (!(manifest["npcs"] is JArray a)) return false;
            foreach (JToken t in a)
                if (t is JObject o && (!string.IsNullOrEmpty((string)o["replaces"]) || o["voice"] is JObject)) return true;
            return false;
        }

        /// <summary>The NPC this NPC stands in for - the single "replaces" value, trimmed, or null when none is set.</summary>
        public static string ReplacesOf(JObject npc)
        {
            // A null NPC, or a blank value, gives null.
            string r = (string)npc?["replaces"];
            return string.IsNullOrWhiteSpace(r) ? null : r.Trim();
        }
    }
}
