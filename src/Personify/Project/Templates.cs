using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Personify.Project
{
    /// <summary>
    /// The "copy a vanilla NPC" menu. A template is the normalized JSON of a vanilla NPC, read from a roster file. Copying one fills a
    /// new card with that NPC's sections so the user changes only what differs.
    /// </summary>
    public static class Templates
    {
        /// <summary>One normalized NPC. <c>npc</c> is the card JSON that a copy is made from; the rest powers the menu.</summary>
        public sealed class Entry
        {
            public string id;
            public string name;
            public string role;
            public string region;
            public string blocked;
            public string replacedBy;
            public JObject npc;
        }

        // A template is offered for the same role, and a civilian card may also start from a customer.
        public static bool RoleFits(string cardRole, string vanillaRole)
        {
            // A civilian card accepts a customer template, but a customer card does not accept a
            // civilian one.
            return cardRole == vanillaRole || (cardRole == "civilian" && vanillaRole == "customer");
        }

        private static Entry Row(JObject o)
        {
            var e = new Entry();
            e.id = (string)o["id"] ?? "";
            e.name = (string)o["name"] ?? "";
            // A missing role counts as civilian. Blocked and replacedBy stay null when absent.
            e.role = (string)o["role"] ?? "civilian";
            e.region = (string)o["region"] ?? "";
            e.blocked = (string)o["blocked"];
            e.replacedBy = (string)o["replacedBy"];
            e.npc = o["npc"] as JObject;
            return e;
        }

        /// <summary>
        /// The roster of templates with an id and an NPC body, sorted by name. Null when the file is missing or unreadable, which the
        /// menu treats as "no templates" rather than an error.
        /// </summary>
        public static List<Entry> Read(string file)
        {
            // A missing file gives null, but a readable file without an "npcs" array gives an
            // empty list.
            if (!System.IO.File.Exists(file)) return null;
            JObject doc;
            try { doc = JObject.Parse(System.IO.File.ReadAllText(file)); }
            catch (Exception e) { ProjectLog.Warn("[template] " + file + " is unreadable (" + e.Message + ") - no vanilla templates."); return null; }
            var list = new List<Entry>();
            var npcs = doc["npcs"] as JArray;
            if (npcs != null)
                foreach (JObject o in npcs.OfType<JObject>())
                    list.Add(Row(o));
            // Entries without an id or an NPC body are dropped. Names sort case-insensitively, and
            // duplicate ids are kept.
            return list.Where(e => e.id.Length > 0 && e.npc != null)
                       .OrderBy(e => e.name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The sections carried over from the source into a copy. <c>schedule</c> is not among them.
        /// </summary>
        public static readonly string[] Copied =
            { "appearance", "voice", "customer", "dealer", "supplier", "police", "behavior" };

        /// <summary>
        /// A normalized NPC JSON filled in as a new card: named by the user, or after the source when no name is given, given a fresh
        /// non-colliding id, and role-repaired. <c>replaces</c> is set only when given.
        /// </summary>
        public static JObject Copy(PackProject p, JObject source, string name, string replaces, string voiceFrom, NpcFactory.Hints hints)
        {
            if (source == null) throw new ArgumentNullException("source");
            // A user name is trimmed first. "New NPC" is used only when no name is given and the
            // source has none either.
            string n = !string.IsNullOrWhiteSpace(name) ? name.Trim() : (string)source["name"] ?? "New NPC";
            var npc = new JObject();
            // The copy gets its own id and name.
            npc["id"] = NpcFactory.FreeId(p, n);
            npc["name"] = n;
            foreach (string k in Copied)
                if (source[k] != null && source[k].Type != JTokenType.Null) npc[k] = source[k].DeepClone();
            // Without a voice section of its own, the copy takes the voice of the given NPC.
            if (!(npc["voice"] is JObject) && !string.IsNullOrEmpty(voiceFrom))
                npc["voice"] = new JObject { { "from", voiceFrom } };
            // The role is read once the sections are copied, before the dealer type is defaulted
            // below.
            string role = Problems.Role(npc);
            if (!string.IsNullOrEmpty(replaces))
            {
                npc["replaces"] = replaces;
                // An override keeps the replaced NPC's own stand and stock: drop the dealer home/type and the supplier items.
                if (npc["dealer"] is JObject fromDealer) { fromDealer.Remove("home"); fromDealer.Remove("type"); }
                if (npc["supplier"] is JObject fromSup) fromSup.Remove("items");
            }
            else
            {
                if (npc["dealer"] is JObject d && d["type"] == null) d["type"] = "player";
                NpcFactory.SetRole(npc, role, hints);
                // A new dealer without a home takes the hinted one; a new supplier without items gets a starting item.
                if (npc["dealer"] is JObject dlr && string.IsNullOrWhiteSpace((string)dlr["home"]) && !string.IsNullOrEmpty(hints?.DealerHome)) dlr["home"] = hints.DealerHome;
                // A supplier gets the starting item when items are missing, not an array, or
                // empty.
                if (npc["supplier"] is JObject supf && !((supf["items"] as JArray)?.Count > 0)) supf["items"] = new JArray("ogkushseed");
            }
            return npc;
        }
    }
}
