using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Personify.Project;

/// <summary>One finding of the check: a code and an argument for code that reads it, and an English text for the screen and the log.</summary>
public sealed class Problem
{
    /// <summary>"error" makes the project impossible to install; "warning" does not stop the install.</summary>
    public string severity;
    /// <summary>What it is.</summary>
    public string code;
    /// <summary>The index in the project's NPC list, or -1 for something of the project.</summary>
    public int npc;
    /// <summary>Which panel the finding belongs to: look, role, relations, routine, pack.</summary>
    public string area;
    /// <summary>The path of the node the finding is about, such as "appearance.faceLayers" or "dealer.home".</summary>
    public string field;
    /// <summary>The id, the file or the building of the finding, kept apart from the text.</summary>
    public string arg;
    /// <summary>The English rendering of the finding, for the screen and the project's log.</summary>
    public string text;
    /// <summary>The step inside the NPC's schedule, or -1.</summary>
    public int step = -1;
}

/// <summary>The rules that check a pack project.</summary>
public static class Problems
{
    /// <summary>The number of findings that make a project unable to be installed.</summary>
    public static int ErrorCount(List<Problem> list) =>
        list.FindAll(p => p.severity == "error").Count;

    /// <summary>All findings about a project. `catalog` is the game's NPC list; without it the existence rules stay quiet.</summary>
    public static List<Problem> Check(PackProject p, IReadOnlyList<KnownNpc> catalog = null,
                                      ISet<string> doorless = null, WorldRefs world = null)
    {
        // Findings keep the order they were found in: pack-level ones first, then each NPC in list
        // order.
        var list = new List<Problem>();
        if (string.IsNullOrWhiteSpace(p.Name))
            Add(list, "error", "pack_name_missing", -1, "pack", "name", null,
                "The pack needs a name.");
        if (p.Npcs.Count == 0)
            Add(list, "error", "no_npcs", -1, "pack", null, null,
                "The pack has no NPC yet.");

        // Lookups are case-blind. A later catalog entry with the same id overwrites an earlier
        // one, and entries without an id are dropped.
        var known = new Dictionary<string, KnownNpc>(System.StringComparer.OrdinalIgnoreCase);
        if (catalog != null)
            foreach (var k in catalog)
                if (k != null && k.id != null) known[k.id] = k;
        var own = p.NpcIds();
        // Holds every id seen so far, so the first holder of an id gets no finding and each later
        // one gets one.
        var ids = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // The replacement targets already claimed by this pack, compared case-blind.
        var taken = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < p.Npcs.Count; i++)
        {
            // An entry that is not an object gets no other check, so the later rules can treat n
            // as a JObject.
            if (p.Npcs[i] is not JObject n) { Add(list, "error", "npc_invalid", i, "pack", null, null, $"Entry {i + 1} in the NPC list is not an NPC."); continue; }
            string id = (string)(n["id"] as JValue);
            string name = (string)(n["name"] as JValue);
            if (string.IsNullOrWhiteSpace(name))
                Add(list, "error", "npc_name_missing", i, "look", "name", null,
                    "An NPC has no name.");
            if (string.IsNullOrWhiteSpace(id))
                Add(list, "error", "npc_id_missing", i, "pack", "id", null, $"'{name}' has no id.");
            else
            {
                // The pattern is case-sensitive, so "Frank" fails here even though the duplicate
                // and catalog checks ignore case.
                if (!IdPattern.IsMatch(id))
                    Add(list, "error", "npc_id_invalid", i, "pack", "id", id,
                        $"Id '{id}' may only hold a-z, 0-9 and _.");
                if (!ids.Add(id))
                    Add(list, "error", "npc_id_duplicate", i, "pack", "id", id,
                        $"Two NPCs share the id '{id}'.");
                // An id that the catalog lists from "personnel" is not counted as taken. With no
                // catalog, `known` is empty and this never fires.
                if (known.TryGetValue(id, out var hit) && hit.source != "personnel")
                    Add(list, "error", "npc_id_taken", i, "pack", "id", id,
                        $"Id '{id}' already belongs to {hit.name} in the game.");
            }
            // Pictures are checked for replacements too, before the replacement branch leaves the
            // loop.
            CheckFiles(list, p, n, i);

            string target = PackProject.ReplacesOf(n);
            if (target != null)
            {
                // Reported on the second and every later claim of the same target, not the first.
                if (!taken.Add(target))
                    Add(list, "error", "replace_twice", i, "pack", "replaces", target,
                        $"Two NPCs of this pack replace '{target}'.");
                // Passing null when there is no catalog makes CheckReplacement return at once;
                // replace_twice above is still reported.
                CheckReplacement(list, n, i, target, catalog == null ? null : known);
                // A replacement skips the role, relation, door and world checks.
                continue;
            }
            CheckRole(list, n, i);
            // Without a catalog, `known` goes in as null and unknown connections are not reported.
            CheckRelations(list, n, i, id, own, catalog == null ? null : known);
            if (doorless != null) CheckDoors(list, n, i, doorless);
            if (world != null) CheckRefs(list, n, i, world);
        }
        return list;
    }

    /// <summary>An image the project refers to but that is not in it.</summary>
    static void CheckFiles(List<Problem> list, PackProject p, JObject n, int i)
    {
        // Only the file of each layer entry is read. An empty or blank file is not reported, and a
        // file missing in several layers is reported once per layer.
        if (n["appearance"] is JObject a)
            foreach (string key in new[] { "faceLayers", "bodyLayers" })
                if (a[key] is JArray arr)
                    foreach (var l in arr)
                    {
                        string f = (string)(l as JObject)?["file"];
                        if (!string.IsNullOrWhiteSpace(f) && !FileInProject(p, f))
                            Add(list, "error", "file_missing", i, "look", $"appearance.{key}", f,
                                $"Picture '{f}' is missing from the project.");
                    }
        string pf = (string)n["portrait"];
        if (!string.IsNullOrWhiteSpace(pf) && !FileInProject(p, pf))
            Add(list, "error", "file_missing", i, "look", "portrait", pf,
                $"Contact picture '{pf}' is missing from the project.");
    }

    /// <summary>A file of the project folder, judged by where it resolves. A path that resolves outside the project is not a file of it.</summary>
    static bool FileInProject(PackProject p, string rel)
    {
        try
        {
            // The trailing separator stops a sibling folder from passing the prefix test. With Dir
            // "C:\P\Frank", "../Frank2/a.png" resolves to "C:\P\Frank2\a.png", which does not
            // start with "C:\P\Frank\".
            string under = System.IO.Path.GetFullPath(p.Dir) + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(
                System.IO.Path.Combine(p.Dir, rel.Replace('/', System.IO.Path.DirectorySeparatorChar)));
            // A path that resolves outside the folder counts as missing even if the file exists.
            return full.StartsWith(under, System.StringComparison.OrdinalIgnoreCase) && File.Exists(full);
        }
        catch (System.Exception e) { ProjectLog.Warn($"[problems] path '{rel}' could not be checked: {e.Message}"); return false; }
    }

    /// <summary>A replacement needs a vanilla target that is not blocked, and its role has to fit the target's.</summary>
    static void CheckReplacement(List<Problem> list, JObject n, int i, string target,
                                 Dictionary<string, KnownNpc> known)
    {
        // With no catalog, nothing about the target can be judged.
        if (known == null) return;
        // The target must be in the catalog with source "vanilla". Any other source counts as
        // unknown.
        if (!known.TryGetValue(target, out var hit) || hit.source != "vanilla")
        {
            Add(list, "error", "replace_unknown", i, "pack", "replaces", target,
                $"'{target}' is not a vanilla NPC of the last loaded save.");
            // An unknown target gets no blocked or role finding.
            return;
        }
        // `blocked` holds the reason, and it goes straight into the text.
        if (!string.IsNullOrEmpty(hit.blocked))
            Add(list, "error", "replace_blocked", i, "pack", "replaces", target,
                $"{hit.name} cannot be replaced: {hit.blocked}.");
        string role = Role(n);
        // The role is compared only when the catalog knows the target's role.
        if (hit.role != null && !Templates.RoleFits(role, hit.role))
            Add(list, "error", "replace_role", i, "role", null, target,
                $"{hit.name} is a {hit.role}; the replacement plays {role}.");
    }

    /// <summary>The NPC's role — "dealer", "supplier", "police", "customer" else "civilian". Without a role block, the conversation setting of the behavior is read, case-blind.</summary>
    public static string Role(JObject n)
    {
        // The order sets precedence when several blocks exist: dealer, then supplier, police,
        // customer. CheckRole warns about that case.
        if (n["dealer"] is JObject) return "dealer";
        if (n["supplier"] is JObject) return "supplier";
        if (n["police"] is JObject) return "police";
        if (n["customer"] is JObject) return "customer";
        // Only "customer" and "dealer" are read from the conversation setting. Any other value, or
        // none, gives "civilian".
        string conv = (string)n["behavior"]?["conversation"];
        if (string.Equals(conv, "customer", System.StringComparison.OrdinalIgnoreCase)) return "customer";
        if (string.Equals(conv, "dealer", System.StringComparison.OrdinalIgnoreCase)) return "dealer";
        return "civilian";
    }

    static void CheckRole(List<Problem> list, JObject n, int i)
    {
        // Counts the blocks themselves. A role taken from the conversation setting does not count
        // toward a conflict.
        int blocks = (n["dealer"] is JObject ? 1 : 0) + (n["supplier"] is JObject ? 1 : 0)
                   + (n["police"] is JObject ? 1 : 0) + (n["customer"] is JObject ? 1 : 0);
        string role = Role(n);
        if (blocks > 1) Add(list, "warning", "roles_conflict", i, "role", null, role,
            $"The NPC has more than one role block; it plays {role}.");
        // A dealer that has no dealer block, because its role came from the conversation setting,
        // also lands here.
        if (role == "dealer" && string.IsNullOrWhiteSpace((string)n["dealer"]?["home"]))
            Add(list, "warning", "dealer_no_home", i, "role", "dealer.home", null,
                "The dealer has no home and has nowhere to stay.");
        if (role == "supplier")
        {
            // Fires for a missing items node, a non-array one or an empty one.
            if (n["supplier"]?["items"] is not JArray items || items.Count == 0)
                Add(list, "warning", "supplier_no_items", i, "role", "supplier.items", null,
                    "The supplier sells nothing.");
            // Only an explicit false warns; a missing "physical" does not.
            if ((n["spawn"] as JObject)?["physical"] is JValue { Value: false })
                Add(list, "warning", "supplier_not_physical", i, "routine", "spawn.physical", null,
                    "A supplier always stands in the world; 'phone contact only' is ignored.");
        }
        // An empty schedule does not warn.
        if (role == "police" && n["schedule"] is JArray duties && duties.Count > 0)
            Add(list, "warning", "police_schedule", i, "routine", "schedule", null,
                "An officer takes its duties from the police station; the routine is ignored.");
    }

    /// <summary>Stay-in-building steps without a door index, and a dealer home, that name a building no NPC can enter. The check only names them.</summary>
    static void CheckDoors(List<Problem> list, JObject n, int i, ISet<string> doorless)
    {
        // A step with a doorIndex is never reported, and type is matched case-blind.
        if (n["schedule"] is JArray schedule)
            foreach (var s in schedule)
            {
                string building = (string)(s as JObject)?["building"];
                if (building != null && s?["doorIndex"] == null && doorless.Contains(building)
                    && string.Equals((string)s?["type"], "stayInBuilding",
                        System.StringComparison.OrdinalIgnoreCase))
                    Add(list, "warning", "building_no_door", i, "routine", "schedule", building,
                        "No NPC can enter this building; the step is skipped.");
            }
        // The home is checked whenever a dealer block has one, whatever role the NPC ends up with.
        string home = (string)n["dealer"]?["home"];
        if (home != null && doorless.Contains(home))
            Add(list, "warning", "building_no_door", i, "role", "dealer.home", home,
                "No NPC can enter the dealer's home.");
    }

    /// <summary>A schedule step that names a seat set or a building that is not in this world.</summary>
    static void CheckRefs(List<Problem> list, JObject n, int i, WorldRefs world)
    {
        // Without a schedule array there is nothing to check.
        if (n["schedule"] is not JArray schedule) return;
        for (int k = 0; k < schedule.Count; k++)
        {
            // A step that is not an object is passed over without a finding.
            if (schedule[k] is not JObject s) continue;
            string type = (string)s["type"];
            // Each kind is checked only when the world reports that kind of data, so a partial
            // world stays quiet on the rest.
            if (world.HasSeats && string.Equals(type, "sit", System.StringComparison.OrdinalIgnoreCase))
            {
                string path = (string)s["seatSetPath"];
                string name = (string)s["seatSet"];
                // A sit step naming neither a path nor a set is not reported. When both are given,
                // the path is the argument.
                if ((!string.IsNullOrWhiteSpace(path) || !string.IsNullOrWhiteSpace(name))
                    && world.FindSeat(path, name) == null)
                    AddStep(list, "warning", "seat_missing", i, k,
                        string.IsNullOrWhiteSpace(path) ? name : path,
                        $"This seat is not in the game; the step is skipped.");
            }
            else if (world.HasBuildings && string.Equals(type, "stayInBuilding",
                        System.StringComparison.OrdinalIgnoreCase))
            {
                string building = (string)s["building"];
                if (!string.IsNullOrWhiteSpace(building) && !world.HasBuilding(building))
                    AddStep(list, "warning", "building_missing", i, k, building,
                        "This building is not in the game; the step is skipped.");
            }
        }
    }

    /// <summary>A routine finding that carries the index of the schedule step it is about.</summary>
    static void AddStep(List<Problem> list, string severity, string code, int npc, int step,
                        string arg, string text) =>
        list.Add(new Problem { severity = severity, code = code, npc = npc, area = "routine",
                               field = "schedule", arg = arg, text = text, step = step });

    /// <summary>Connections to itself or to unknown NPCs, and a customer locked from the start without any usable connection.</summary>
    static void CheckRelations(List<Problem> list, JObject n, int i, string id, HashSet<string> own,
                               Dictionary<string, KnownNpc> known)
    {
        // Without relationships or connections, `real` stays 0.
        var rel = n["relationships"] as JObject;
        var conns = rel?["connections"] as JArray;
        int real = 0;
        if (conns != null)
            foreach (var c in conns)
            {
                string s = (string)(c as JValue);
                // Blank entries, and entries that are not plain values, are neither reported nor
                // counted as usable.
                if (string.IsNullOrWhiteSpace(s)) continue;
                // With a null id this never matches, so the entry falls through to the other
                // checks.
                if (string.Equals(s, id, System.StringComparison.OrdinalIgnoreCase))
                    Add(list, "warning", "connection_self", i, "relations", "relationships.connections", s,
                        "The NPC lists itself as a connection.");
                else if (known != null && !own.Contains(s) && !known.ContainsKey(s))
                    Add(list, "warning", "connection_unknown", i, "relations", "relationships.connections", s,
                        $"Connection '{s}' is not in the game or this pack.");
                else real++;
            }
        // Only an explicit false for "unlocked" warns; a missing value does not.
        if (Role(n) == "customer" && rel?["unlocked"] is JValue { Value: false } && real == 0)
            Add(list, "warning", "customer_no_connection", i, "relations", "relationships.unlocked", null,
                "A customer locked from the start needs a connection in the game, or it can never be unlocked.");
    }

    static void Add(List<Problem> list, string severity, string code, int npc, string area,
                    string field, string arg, string text) =>
        list.Add(new Problem { severity = severity, code = code, npc = npc, area = area,
                               field = field, arg = arg, text = text });

    static readonly Regex IdPattern = new Regex("^[a-z0-9_]+$");
}
