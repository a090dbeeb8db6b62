using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Personify.Editor;

namespace Personify.Project
{
    /// <summary>
    /// Creation and deletion of NPC records in a manifest's npcs array. These
    /// operate on the JSON itself rather than on draft classes.
    /// </summary>
    public static class NpcFactory
    {
        public static readonly string[] Roles = { "civilian", "customer", "dealer", "supplier" };

        public sealed class Hints
        {
            /// <summary>Connection given to a new customer, or null.</summary>
            public string Connection;
            /// <summary>Home given to a new dealer, or null.</summary>
            public string DealerHome;
        }

        /// <summary>An id no NPC in the pack uses.</summary>
        public static string FreeId(PackProject p, string name)
        {
            // A blank name falls back to "npc" for the id only.
            string b = Ids.Make(p.Name, string.IsNullOrWhiteSpace(name) ? "npc" : name);
            HashSet<string> used = p.NpcIds();
            if (!used.Contains(b)) return b;
            // Suffixes start at 2: "x" is taken, so "x_2", then "x_3", and so on. Lookups ignore
            // case because NpcIds does.
            for (int i = 2; ; i++)
            {
                string c = b + "_" + i;
                if (!used.Contains(c)) return c;
            }
        }

        /// <summary>
        /// A new NPC. The appearance is copied when one was passed; the role
        /// block is added per <paramref name="role"/>.
        /// </summary>
        public static JObject Create(PackProject p, string name, string role, JObject appearance, Hints hints)
        {
            JObject n = new JObject
            {
                ["id"] = FreeId(p, name),
                ["name"] = string.IsNullOrWhiteSpace(name) ? "New NPC" : name.Trim(),
            };
            if (appearance != null) n["appearance"] = appearance.DeepClone();
            SetRole(n, role, hints);
            return n;
        }

        /// <summary>
        /// Makes <paramref name="n"/> exactly the given role. An NPC carries one
        /// role block at a time; switching removes the others rather than
        /// stacking them.
        /// </summary>
        public static void SetRole(JObject n, string role, Hints hints)
        {
            // Null means civilian, and the role is matched in lower case, so "Dealer" is accepted.
            role = (role ?? "civilian").ToLowerInvariant();
            if (Array.IndexOf(Roles, role) < 0)
            {
                ProjectLog.Warn("[edit] unknown role '" + role + "' for '" + (string)n["id"] + "' - civilian used.");
                role = "civilian";
            }
            // Removes every role block except the chosen one; civilian has no block, so all three
            // go.
            foreach (string r in new[] { "customer", "dealer", "supplier" })
                if (r != role) n.Remove(r);

            // A role change drops the behavior's conversation setting.
            if (n["behavior"] is JObject b)
            {
                b.Remove("conversation");
                // A behavior left empty is removed so no empty object is written.
                if (!b.HasValues) n.Remove("behavior");
            }

            if (role == "customer")
            {
                // An existing customer block is kept as is; the defaults apply only when none
                // exists.
                if (!(n["customer"] is JObject cu))
                    n["customer"] = new JObject
                    {
                        ["spending"] = new JObject { ["min"] = 200, ["max"] = 500 },
                        ["ordersPerWeek"] = new JObject { ["min"] = 1, ["max"] = 5 },
                        ["standards"] = "Moderate",
                        ["allowDirectApproach"] = true,
                    };
                if (!(n["relationships"] is JObject rel))
                {
                    rel = new JObject();
                    n["relationships"] = rel;
                }
                // Missing relationship fields are filled one by one, so values already set
                // survive.
                if (rel["delta"] == null) rel["delta"] = 1;
                if (rel["unlockType"] == null) rel["unlockType"] = "Recommendation";

                // A connection is added only when the list is missing or empty; without a hint the
                // customer stays unconnected.
                if (!(rel["connections"] is JArray cl) || cl.Count == 0)
                {
                    if (!string.IsNullOrEmpty(hints?.Connection))
                        rel["connections"] = new JArray(hints.Connection);
                    else
                        ProjectLog.Info("[edit] '" + (string)n["id"] + "': no save loaded yet, so the new customer has no connection.");
                }
            }
            else if (role == "dealer")
            {
                // An existing dealer block, including its home, is not touched.
                if (!(n["dealer"] is JObject de))
                {
                    JObject d = new JObject
                    {
                        ["type"] = "player",
                        ["cut"] = 0.20,
                        ["signingFee"] = 500,
                    };
                    if (!string.IsNullOrEmpty(hints?.DealerHome)) d["home"] = hints.DealerHome;
                    n["dealer"] = d;
                }
            }
            else if (role == "supplier")
            {
                if (!(n["supplier"] is JObject su))
                    n["supplier"] = new JObject
                    {
                        ["items"] = new JArray("ogkushseed"),
                        ["minOrderLimit"] = 100,
                        ["maxOrderLimit"] = 500,
                    };
                // Only an explicit false is changed to true; a missing value is left alone.
                if (n["spawn"] is JObject sp && sp["physical"] is JValue { Value: false }) sp["physical"] = true;
            }
        }

        /// <summary>
        /// A copy of <paramref name="src"/> under a free id and its name plus " 2".
        /// saveId is dropped: it was this record's link into a running world and
        /// a copy claims to be a different NPC.
        /// </summary>
        public static JObject Duplicate(PackProject p, JObject src)
        {
            JObject n = (JObject)src.DeepClone();
            string name = ((string)src["name"] ?? "NPC") + " 2";
            n["name"] = name;
            // The id is derived from the new name, so copying "Bob" gives "Bob 2" under its own
            // free id.
            n["id"] = FreeId(p, name);
            n.Remove("saveId");
            return n;
        }

        /// <summary>
        /// Removes the records with the given ids and every connection edge
        /// that points at them. Returns how many records were removed.
        /// </summary>
        public static int Remove(PackProject p, IReadOnlyCollection<string> ids)
        {
            // Ids match ignoring case, the same as FindNpc and NpcIds.
            HashSet<string> gone = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
            int removed = 0;
            // Walking backwards keeps the remaining indexes valid while removing.
            for (int i = p.Npcs.Count - 1; i >= 0; i--)
            {
                if (!(p.Npcs[i] is JObject o)) continue;
                // Records without an id match "" and are removed only when "" is in the list.
                if (gone.Contains((string)o["id"] ?? "")) { p.Npcs.RemoveAt(i); removed++; }
            }
            // Edges are pruned after the records are gone, so only surviving NPCs are scanned.
            foreach (JToken t in p.Npcs)
            {
                if (!(t?["relationships"]?["connections"] is JArray c)) continue;
                for (int i = c.Count - 1; i >= 0; i--)
                    if (gone.Contains((string)(c[i] as JValue) ?? "")) c.RemoveAt(i);
            }
            return removed;
        }
    }
}
