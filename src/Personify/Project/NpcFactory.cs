using Newtonsoft.Json.Linq;
using Personify.Editor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Personify.Project
{
    /// <summary>
    /// Creating, duplicating and deleting NPCs in a v2 pack, working on the manifest JSON so the project stays the
    /// single source of truth.
    /// </summary>
    public static class NpcFactory
    {
        public static readonly string[] Roles = { "civilian", "customer", "dealer", "supplier", "police" };

        /// <summary>Values the caller already knows (the current save's connection, a dealer home) that a
        /// fresh pack entry can reuse.</summary>
        public sealed class Hints
        {
            public string Connection;
            public string DealerHome;
        }

        /// <summary>A unique id for a new NPC, with a counter on a collision.</summary>
        public static string FreeId(PackProject p, string name)
        {
            // A blank name falls back to "npc" before the id is made.
            string basic = Ids.Make(p.Name, string.IsNullOrWhiteSpace(name) ? "npc" : name);
            HashSet<string> taken = p.NpcIds();
            if (!taken.Contains(basic)) return basic;
            // Example: if X is taken, X_2 is tried, then X_3, and so on. Comparison ignores case
            // because NpcIds does. The loop ends because the set is finite.
            for (int n = 2; ; n++) if (!taken.Contains(basic + "_" + n)) return basic + "_" + n;
        }

        /// <summary>a fresh NPC: its id, name, the given look and the role block.</summary>
        public static JObject Create(PackProject p, string name, string role, JObject appearance, Hints hints)
        {
            // The new NPC is not added to p here. The caller must add it before the next FreeId
            // call, or two new NPCs get the same id.
            JObject n = new JObject
            {
                ["id"] = FreeId(p, name),
                ["name"] = string.IsNullOrWhiteSpace(name) ? "New NPC" : name.Trim(),
            };
            if (appearance != null) n["appearance"] = appearance.DeepClone();
            SetRole(n, role, hints);
            return n;
        }

        /// <summary>Sets the one entry the role system reads (customer | dealer | supplier | police | civilian), with the
        /// shipped defaults, removing the now-irrelevant peers.</summary>
        public static void SetRole(JObject n, string role, Hints hints)
        {
            // A null role means civilian, and matching ignores case.
            role = (role ?? "civilian").ToLowerInvariant();
            if (Array.IndexOf(Roles, role) < 0)
            {
                ProjectLog.Warn($"[edit] unknown role '{role}' for '{(string)n["id"]}' - civilian used.");
                role = "civilian";
            }

            // For civilian this removes all four role blocks. For any other role, only its own
            // block can remain.
            foreach (string other in new[] { "customer", "dealer", "supplier", "police" })
                if (other != role) n.Remove(other);

            // Every role change drops behavior.conversation. The behavior block goes too once
            // nothing else is left in it.
            if (n["behavior"] is JObject bh) { bh.Remove("conversation"); if (!bh.HasValues) n.Remove("behavior"); }

            JObject rel = n["relationships"] as JObject;
            switch (role)
            {
                case "customer":
                    // An existing block of the same role is kept as is. Only a missing block gets
                    // the defaults.
                    if (!(n["customer"] is JObject))
                        n["customer"] = new JObject
                        {
                            ["spending"] = new JObject { ["min"] = 200, ["max"] = 500 },
                            ["ordersPerWeek"] = new JObject { ["min"] = 1, ["max"] = 5 },
                            ["standards"] = "Moderate", ["allowDirectApproach"] = true,
                        };
                    if (rel == null) { rel = new JObject(); n["relationships"] = rel; }
                    // Only missing keys are filled, so values the author set survive a role
                    // change.
                    if (rel["delta"] == null) rel["delta"] = 1;
                    if (rel["unlockType"] == null) rel["unlockType"] = "Recommendation";
                    {
                        JArray connections = rel["connections"] as JArray;
                        // A connection is added only when the list is missing or empty, and only
                        // if the caller passed one in hints.
                        if (connections == null || connections.Count == 0)
                        {
                            if (!string.IsNullOrEmpty(hints?.Connection)) rel["connections"] = new JArray(hints.Connection);
                            else ProjectLog.Info("[edit] '" + (string)n["id"] + "': no save loaded yet, so the new customer has no connection.");
                        }
                    }
                    break;

                case "dealer":
                    if (!(n["dealer"] is JObject))
                    {
                        JObject d = new JObject { ["type"] = "player", ["cut"] = 0.2, ["signingFee"] = 500 };
                        if (!string.IsNullOrEmpty(hints?.DealerHome)) d["home"] = hints.DealerHome;
                        n["dealer"] = d;
                    }
                    break;

                case "supplier":
                    if (!(n["supplier"] is JObject)) n["supplier"] = new JObject { ["items"] = new JArray("ogkushseed"), ["minOrderLimit"] = 100, ["maxOrderLimit"] = 500 };
                    // Only an explicit physical: false is turned to true. A missing key or a
                    // missing spawn block is left untouched.
                    if (n["spawn"] is JObject s && s["physical"] is JValue { Value: false })
                        s["physical"] = true;
                    break;

                case "police":
                    if (!(n["police"] is JObject)) n["police"] = new JObject();
                    break;
            }
        }

        /// <summary>A deep copy under a name no other NPC uses, with no save binding (the copy is new).</summary>
        public static JObject Duplicate(PackProject p, JObject src)
        {
            JObject n = (JObject)src.DeepClone();
            // Example: "Bob" becomes "Bob 2", and a copy of "Bob 2" becomes "Bob 2 2". The id
            // stays unique through FreeId even when names repeat.
            string name = ((string)src["name"] ?? "NPC") + " 2";
            n["name"] = name;
            n["id"] = FreeId(p, name);
            n.Remove("saveId");
            return n;
        }

        /// <summary>Removes the given ids from the npcs list and from every connection list that named them.</summary>
        public static int Remove(PackProject p, IReadOnlyCollection<string> ids)
        {
            // Ids are matched ignoring case, as NpcIds and FindNpc do.
            HashSet<string> gone = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
            int removed = 0;
            // Walks backwards so RemoveAt does not shift entries that are not yet visited.
            for (int i = p.Npcs.Count - 1; i >= 0; i--)
            {
                if (p.Npcs[i] is JObject n && gone.Contains((string)n["id"] ?? ""))
                {
                    p.Npcs.RemoveAt(i);
                    removed++;
                }
            }
            // Connections are cleaned only in the NPCs that remain. The return value counts
            // removed NPCs, not connections.
            foreach (JToken t in p.Npcs)
            {
                if (t?["relationships"]?["connections"] is JArray c)
                    for (int i = c.Count - 1; i >= 0; i--)
                        if (gone.Contains((string)(c[i] as JValue) ?? "")) c.RemoveAt(i);
            }
            return removed;
        }
    }
}
