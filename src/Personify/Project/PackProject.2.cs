using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Personify.Project
{
    /// <summary>
    /// A format 2 pack loaded for editing, in its native shape: manifest.json's
    /// <c>npcs</c> array is edited in place as a token tree (never a draft
    /// class), so unknown fields survive every open and save untouched.
    ///
    /// The editor's own per-pack state (hidden overlay layers, modVersion, ...)
    /// lives inside manifest.json under the reserved <c>personify</c> key of
    /// each block it annotates - at pack level, and inside each NPC. All other
    /// pack-level and per-NPC keys are the registration schema and written
    /// verbatim.
    /// </summary>
    public sealed class PackProject
    {
        public const int FormatVersion = 2;
        public const int SchemaVersion = 3;
        public const string ManifestFile = "manifest.json";
        /// <summary>The editor's reserved key inside a block the registration schema owns.</summary>
        public const string EditorKey = "personify";
        /// <summary>Directory inside a project folder holding backups and the v1 preservation.</summary>
        public const string EditorDir = ".personify";

        /// <summary>Directory name under projects/.</summary>
        public string Folder { get; set; }
        /// <summary>Absolute path to the project folder.</summary>
        public string Dir { get; set; }
        /// <summary>The pack's manifest.json, parsed natively: every authored field is preserved verbatim.</summary>
        public JObject Manifest { get; set; }

        /// <summary>The pack's own name, or the folder name when it has none.</summary>
        public string Name { get => (string)Manifest["name"] ?? Folder; set => Manifest["name"] = value; }

        /// <summary>The registration list. Materialised on first use.</summary>
        public JArray Npcs
        {
            get
            {
                JArray n = Manifest["npcs"] as JArray;
                // A missing or non-array npcs is replaced with an empty array written into the
                // manifest, so reading Npcs can change the file.
                if (n == null) { n = new JArray(); Manifest["npcs"] = n; }
                return n;
            }
        }

        /// <summary>The editor block of the manifest itself, created on demand.</summary>
        public JObject Editor => EditorBlock(Manifest);

        /// <summary>The editor block of any JSON object that carries one ("personify").</summary>
        public static JObject EditorBlock(JObject owner)
        {
            JObject e = owner[EditorKey] as JObject;
            // A non-object value under the editor key is overwritten.
            if (e == null) { e = new JObject(); owner[EditorKey] = e; }
            return e;
        }

        /// <summary>The NPC record with this id (case-insensitive), or null.</summary>
        public JObject FindNpc(string id)
        {
            foreach (JToken t in Npcs)
                if (t is JObject o && string.Equals((string)o["id"], id, StringComparison.OrdinalIgnoreCase))
                    return o;
            return null;
        }

        /// <summary>Every id this pack uses.</summary>
        public HashSet<string> NpcIds()
        {
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JToken t in Npcs)
                if (t is JObject o && !string.IsNullOrWhiteSpace((string)(o["id"] as JValue))) ids.Add((string)o["id"]);
            return ids;
        }

        /// <summary>A manifest for a pack that has never been saved.</summary>
        public static JObject NewManifest(string name, string author)
        {
            JObject m = new JObject { ["name"] = name };
            m["author"] = author ?? "";
            m["schemaVersion"] = SchemaVersion;
            m["npcs"] = new JArray();
            JObject e = EditorBlock(m);
            e["formatVersion"] = FormatVersion;
            e["modVersion"] = "1.0.0";
            e["description"] = "";
            e["websiteUrl"] = "";
            e["license"] = "All rights reserved";
            return m;
        }

        /// <summary>
        /// The manifest as the installed pack should read it: the editor's own
        /// blocks are removed (at pack level and inside every NPC). The saved
        /// file keeps them, so re-opening the pack keeps its editor state.
        /// </summary>
        public JObject InstallManifest()
        {
            // Works on a clone so the editor blocks stay in the saved file.
            JObject o = (JObject)Manifest.DeepClone();
            o.Remove(EditorKey);
            if (o["npcs"] is JArray arr)
                foreach (JToken t in arr)
                    if (t is JObject n) n.Remove(EditorKey);
            // The schema version is only raised, never lowered; a missing value counts as 1.
            if (((int?)o["schemaVersion"] ?? 1) < SchemaVersion) o["schemaVersion"] = SchemaVersion;
            // A missing or null autoRegister is installed as true; an explicit false is kept.
            if (o["autoRegister"] == null || o["autoRegister"].Type == JTokenType.Null)
                o["autoRegister"] = true;
            return o;
        }
    }
}
