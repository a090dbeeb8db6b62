using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using MelonLoader.Utils;
using Newtonsoft.Json.Linq;
using Personify.Project;

namespace Personify.Host;

/// <summary>
/// The live game data behind the editor's pickers: the NPC catalog and the template table
/// from the world folder, the item registry and the product effects from the running game,
/// and the installed Personnel mod.
///
/// Read-only queries; no asset is cached or leaked.
/// </summary>
internal static class GameData
{
    /// <summary>
    /// Cached catalog and the last-write time (UTC) of the file it was read from; the pair decides
    /// whether Npcs() re-reads.
    /// </summary>
    private static List<CatalogNpc> _npcs;
    private static System.DateTime _npcsStamp;
    private static JArray _items;
    private static JArray _effects;

    /// <summary>All user installs - the "Installed packs" list.</summary>
    internal static string PacksRoot => System.IO.Path.Combine(
        MelonEnvironment.UserDataDirectory, "Personnel", "Packs");

    /// <summary>The folder of the disabled installs.</summary>
    internal static string DisabledRoot => System.IO.Path.Combine(
        MelonEnvironment.UserDataDirectory, "Personnel", "Disabled");

    /// <summary>The NPC catalog in the world folder (<c>World/npcs.json</c>):
    /// id/name/region/role/source per NPC.</summary>
    internal static string NpcCatalogFile => System.IO.Path.Combine(
        Editor.Paths.Root, "World", "npcs.json");

    /// <summary>The NPC catalog, re-read when the file changes on disk. Null when the file
    /// is missing or unreadable.</summary>
    internal static List<CatalogNpc> Npcs()
    {
        try
        {
            if (!System.IO.File.Exists(NpcCatalogFile)) return null;
            var stamp = System.IO.File.GetLastWriteTimeUtc(NpcCatalogFile);
            // A cache hit returns the same list instance, so every caller shares it. Any change to
            // the file's write time forces a full re-read.
            if (_npcs != null && stamp == _npcsStamp) return _npcs;
            var root = JObject.Parse(System.IO.File.ReadAllText(NpcCatalogFile));
            // A missing or non-array "npcs" gives an empty list, not null. Absent fields become
            // "", and entries with no id are dropped.
            _npcs = ((root["npcs"] as JArray) ?? new JArray())
                .OfType<JObject>()
                .Select(n => new CatalogNpc
                {
                    id     = (string)n["id"] ?? "",
                    name   = (string)n["name"] ?? "",
                    region = (string)n["region"] ?? "",
                    role   = (string)n["role"] ?? "",
                    source = (string)n["source"] ?? "",
                })
                .Where(n => n.id.Length > 0).ToList();
            // The stamp is stored only after the parse succeeds. After a failed read the call
            // returns null, and the next call tries the file again.
            _npcsStamp = stamp;
            Core.Log.Msg($"[world] NPC catalog read: {_npcs.Count} NPC(s) from {NpcCatalogFile}.");
            return _npcs;
        }
        catch (Exception e)
        {
            Core.Log.Error("[world] reading the NPC catalog " + NpcCatalogFile + " failed: " + e.Message);
            return null;
        }
    }

    /// <summary>The project NPC picker: the catalog joined with the template table (role,
    /// blocked).</summary>
    internal static List<KnownNpc> KnownNpcs()
    {
        var cat = Npcs();
        if (cat == null) return null;
        // Ids are matched ignoring case. Without a template table every NPC keeps the default role
        // and blocked values.
        var tpl = Templates()?.ToDictionary(t => t.id, System.StringComparer.OrdinalIgnoreCase);
        return cat.Select(n =>
        {
            var k = new KnownNpc { id = n.id, name = n.name, source = n.source };
            // Catalog NPCs with no template entry keep role unset and blocked false.
            if (tpl != null && tpl.TryGetValue(n.id, out var t)) { k.role = t.role; k.blocked = t.blocked; }
            return k;
        }).ToList();
    }

    /// <summary>The template table in the world folder (<c>World/templates.json</c>).</summary>
    internal static string TemplatesFile => System.IO.Path.Combine(
        Editor.Paths.Root, "World", "templates.json");

    /// <summary>The template cache, re-read when the file changes on disk.</summary>
    private static List<Project.Templates.Entry> _templates;
    private static System.DateTime _templatesStamp;
    internal static List<Project.Templates.Entry> Templates()
    {
        try
        {
            if (!System.IO.File.Exists(TemplatesFile)) return null;
            var stamp = System.IO.File.GetLastWriteTimeUtc(TemplatesFile);
            if (_templates != null && stamp == _templatesStamp) return _templates;
            _templates = Project.Templates.Read(TemplatesFile);
            _templatesStamp = stamp;
            Core.Log.Msg($"[world] templates read: {_templates?.Count ?? 0} vanilla NPC(s) from {TemplatesFile}.");
            return _templates;
        }
        catch (Exception e)
        {
            Core.Log.Error("[world] reading the templates " + TemplatesFile + " failed: " + e.Message);
            return null;
        }
    }

    /// <summary>The From-scratch defaults: a random vanilla customer as the connection and
    /// the Motel building as the dealer home.</summary>
    internal static Project.NpcFactory.Hints Hints()
    {
        var h = new Project.NpcFactory.Hints();
        var cat = Npcs();
        // Source and role are compared exactly, so "Vanilla" or "Customer" would not match.
        var cust = cat?.Where(n => n.source == "vanilla" && n.role == "customer").ToList();
        // The integer Random.Range excludes its upper bound, so the index stays within 0..Count-1.
        if (cust != null && cust.Count > 0)
            h.Connection = cust[UnityEngine.Random.Range(0, cust.Count)].id;
        // With no world loaded, or no building whose name contains "Motel" in any case, DealerHome
        // stays at its default.
        var motel = Editor.World.WorldData.Current?.Places.FirstOrDefault(p =>
            p.Kind == "building" && p.Name.IndexOf("Motel", System.StringComparison.OrdinalIgnoreCase) >= 0);
        if (motel != null) h.DealerHome = motel.Name;
        return h;
    }

    /// <summary>Item list: registry id + name + category, from the live ItemDefinitions.</summary>
    internal static JArray Items()
    {
        // NOT cached while empty: the first build can run before the registry is up.
        if (_items != null && _items.Count > 0) return _items;
        var arr = new JArray();
        try
        {
            if (!Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.InstanceExists)
            {
                Core.Log.Warning("[world] the item registry is not up yet - the item list is empty.");
                // Returns before the assignment below, so nothing is cached and the next call asks
                // the registry again.
                return arr;
            }
            var all = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.Instance.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                var it = all[i];
                if (it == null || string.IsNullOrEmpty(it.ID)) continue;
                arr.Add(new JObject
                {
                    ["id"] = it.ID,
                    ["name"] = it.Name ?? it.ID,
                    ["category"] = it.Category.ToString(),
                });
            }
            Core.Log.Msg($"[world] item list read: {arr.Count} item(s).");
        }
        catch (Exception e) { Core.Log.Error("[world] reading the item registry failed: " + e.Message); }
        // An empty list is stored, but the guard at the top ignores it and rebuilds. A non-empty
        // list stays for the rest of the session.
        _items = arr;
        return arr;
    }

    /// <summary>Effects list: the product effects under Resources/Properties/Tier1-5.</summary>
    internal static JArray Effects()
    {
        // The same rule applies as for Items(): an empty result is rebuilt on the next call.
        if (_effects != null && _effects.Count > 0) return _effects;
        var arr = new JArray();
        try
        {
            // Tiers 1 to 5 inclusive, each loaded from "Properties/Tier<n>".
            for (int t = 1; t <= 5; t++)
            {
                var objs = UnityEngine.Resources.LoadAll<Il2CppScheduleOne.Effects.Effect>($"Properties/Tier{t}");
                if (objs == null) continue;
                for (int i = 0; i < objs.Length; i++)
                {
                    var e = objs[i];
                    if (e == null || string.IsNullOrEmpty(e.ID)) continue;
                    arr.Add(new JObject { ["id"] = e.ID, ["name"] = e.Name ?? e.ID, ["tier"] = e.Tier });
                }
            }
            if (arr.Count == 0)
                Core.Log.Warning("[world] no product effects found under Resources/Properties/Tier1-5.");
            else Core.Log.Msg($"[world] effect list read: {arr.Count} effect(s).");
        }
        catch (Exception e) { Core.Log.Error("[world] reading the product effects failed: " + e.Message); }
        _effects = arr;
        return arr;
    }

    /// <summary>Personnel's version, read off the loaded mod; null when Personnel is not
    /// loaded.</summary>
    private static string _personnelVersion;
    internal static string PersonnelVersion()
    {
        // null means not looked up yet, and "" means looked up and not found. The lookup therefore
        // runs once per session, and a miss is never re-checked.
        if (_personnelVersion != null) return _personnelVersion.Length == 0 ? null : _personnelVersion;
        _personnelVersion = "";
        try
        {
            foreach (var m in MelonMod.RegisteredMelons)
                if (m?.Info is { Name: "Personnel" }) { _personnelVersion = m.Info.Version ?? ""; break; }
            if (_personnelVersion.Length == 0)
                Core.Log.Warning("[editor] Personnel is not loaded - installing and testing need it.");
        }
        catch (Exception e) { Core.Log.Error("[editor] reading Personnel's version failed: " + e.Message); }
        return _personnelVersion.Length == 0 ? null : _personnelVersion;
    }

    /// <summary>Resolve a Personnel boundary static - a missing method on a mismatched
    /// version is a CLEAN log, never a reflection exception.</summary>
    internal static System.Reflection.MethodInfo PersonnelMethod(string type, string method)
    {
        try
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Only the first assembly named "Personnel" is searched. The method returns from
                // it whether or not the method was found.
                if (a.GetName().Name != "Personnel") continue;
                // GetType with throwOnError false returns null for an unknown type, and "type"
                // must be the full type name. Only public static methods are found.
                var m = a.GetType(type, false)?.GetMethod(method,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (m == null)
                    Core.Log.Error($"[editor] Personnel has no {type}.{method} - Personnel 2.3 or newer is needed.");
                return m;
            }
            Core.Log.Error("[editor] Personnel is not loaded.");
        }
        catch (Exception e) { Core.Log.Error($"[editor] looking up {type}.{method} failed: {e.Message}"); }
        return null;
    }

    /// <summary>One catalog NPC.</summary>
    internal sealed class CatalogNpc
    {
        public string id, name, region, role, source;
    }
}
