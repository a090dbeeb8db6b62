using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Personify.Editor;
using Personify.Editor.World;
using Personify.Project;

namespace Personify.Host;

/// The world view for the page: map, places and vehicles come from the world data,
/// characters and items from the game (GameData).
internal static class WorldBridge
{
    /// The map picture's ref in the page's image set.
    internal const string MapImage = "personify-map";

    /// <summary>
    /// Set only after a successful publish, so a missing or unreadable picture is tried again on
    /// the next map request.
    /// </summary>
    static bool _mapSent;

    /// Forgets the sent picture, so the next map request sends it again.
    internal static void Reset() => _mapSent = false;

    /// Everything the editor's outlets offer: structure names, regions, npc ids, item names.
    internal static JObject Catalog()
    {
        WorldData world = WorldData.Current;
        var npcs = GameData.Npcs();
        // A missing world or NPC list gives empty arrays, and hasWorld and hasNpcs tell the page
        // which one was missing. Building names are deduplicated and sorted.
        return new JObject
        {
            ["hasWorld"] = world != null,
            ["hasNpcs"] = npcs != null,
            ["buildings"] = new JArray((world == null ? null : world.Places
                .Where(p => p.Kind == "building").Select(p => p.Name).Distinct().OrderBy(n => n)) ?? Enumerable.Empty<string>()),
            ["regions"] = new JArray(world?.RegionNames ?? []),
            ["npcs"] = new JArray((npcs ?? []).Select(n => new JObject
            {
                ["id"] = n.id, ["name"] = n.name, ["region"] = n.region,
                ["role"] = n.role, ["source"] = n.source,
            })),
            ["items"] = GameData.Items(),
        };
    }

    /// The world map: bounds mapped to the map picture, plus the places and vehicles.
    internal static JObject Map()
    {
        WorldData world = WorldData.Current;
        if (world == null)
        {
            return new JObject { ["hasMap"] = false };
        }
        // hasMap below follows whether the picture got through. A loaded world with no picture
        // still reports false but sends its bounds and places.
        if (!_mapSent)
        {
            string picture = Path.Combine(WorldData.Dir, "map.png");
            if (File.Exists(picture))
            {
                try
                {
                    EditorHost.PublishImage(MapImage, File.ReadAllBytes(picture));
                    _mapSent = true;
                    Core.Log.Msg($"[world] map picture sent to the page ({picture}).");
                }
                catch (Exception ex)
                {
                    Core.Log.Error($"[world] reading the map picture {picture} failed: {ex.Message}");
                }
            }
            else
            {
                Core.Log.Warning($"[world] no map picture at {picture} - the map stays empty until a save is loaded.");
            }
        }
        // Parking places reach the page as "carpark", and a place with a path is named by that
        // path. Coordinates are rounded to two decimals, so 12.3456 becomes 12.35.
        return new JObject
        {
            ["hasMap"] = _mapSent,
            ["image"] = $"s1://{MapImage}",
            ["minX"] = world.MinX, ["minZ"] = world.MinZ,
            ["maxX"] = world.MaxX, ["maxZ"] = world.MaxZ,
            ["places"] = new JArray(world.Places.Select(p => new JObject
            {
                ["kind"] = p.Kind == "parking" ? "carpark" : p.Kind,
                ["name"] = string.IsNullOrEmpty(p.Path) ? p.Name : p.Path,
                ["label"] = p.Label,
                ["x"] = Math.Round(p.X, 2), ["y"] = Math.Round(p.Y, 2), ["z"] = Math.Round(p.Z, 2),
            })),
            ["vehicles"] = new JArray(world.Vehicles.Select(v => new JObject
            {
                ["code"] = v.Code, ["label"] = v.Label,
            })),
        };
    }

    /// The buildings the capture saw without a door; null without a captured world.
    internal static ISet<string> DoorlessBuildings()
    {
        WorldData world = WorldData.Current;
        return world == null ? null : new HashSet<string>(world.Doorless, StringComparer.OrdinalIgnoreCase);
    }

    /// The captured seat paths and building names the schedule steps are checked against; null
    /// without a captured world.
    internal static WorldRefs Refs()
    {
        WorldData world = WorldData.Current;
        return world == null ? null : new WorldRefs(
            world.Places.Where(p => p.Kind == "seat").Select(p => p.Path),
            world.Places.Where(p => p.Kind == "building").Select(p => p.Name));
    }

    /// A clicked spot, snapped to the ground: the snapped point, its region and
    /// whether it is walkable.
    internal static JObject Ground(JObject req)
    {
        WorldData world = WorldData.Current;
        if (world == null)
        {
            return Calls.Fail("no_world");
        }
        // A missing x or z counts as 0. The height starts at 0 and comes from the snap.
        UnityEngine.Vector3 point = world.SnapToGround(
            new UnityEngine.Vector3((float?)req["x"] ?? 0f, 0f, (float?)req["z"] ?? 0f), out bool snapped);
        // ok is true whenever a world exists, and whether the point can be walked on is in
        // walkable. A point outside every region gets "".
        return new JObject
        {
            ["ok"] = true,
            ["x"] = Math.Round(point.x, 2),
            ["y"] = Math.Round(point.y, 2),
            ["z"] = Math.Round(point.z, 2),
            ["region"] = world.RegionAt(point) ?? "",
            ["walkable"] = snapped,
        };
    }
}
