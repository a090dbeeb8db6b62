/*
 * Captures the town that the loaded save is built on into a WorldData and writes it to disk
 * through WorldData.Save. OnMainScene starts the Run coroutine, which waits for the LoadManager to
 * report a finished load and then reads the map extent first, because the region grid and the
 * ground sampling are both laid over that rectangle. The picture, places, regions, vehicles and
 * NPCs are read one after another inside a single try block, and the walkable ground is sampled
 * afterwards by a nested coroutine. The shared _running flag keeps a second capture from starting
 * while one is in progress.
 */
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Persistence;

namespace Personify.Editor.World;

// Reads the town that the loaded save is built on and saves it for the
// editor's World tab. That covers its extent, the phone map's picture,
// the places, the regions, the vehicle types, the NPCs and the walkable
// ground.
//
// Run on the main scene once a save has loaded. Never changes the loaded save.
public static class WorldCapture
{
    /// <summary>
    /// Side length in pixels of the square PNG the phone map sprite is scaled to, whatever the
    /// sprite's own size or aspect.
    /// </summary>
    private const int MapSize = 2048;
    private static bool _running;
    /// <summary>
    /// Metres per region grid cell; a 1000 m wide extent gives 125 columns.
    /// </summary>
    private const float RegionCell = 8f;
    /// <summary>
    /// Grid value for a cell outside every region; region codes count up from 0.
    /// </summary>
    private const byte NoRegion = 255;
    public static bool Running => _running;

    // Starts a capture unless one is already running or a complete capture
    // for this game version is present; force recaptures regardless.
    public static void OnMainScene(bool force = false)
    {
        // The flag is set in Run and cleared on each of its exits, so a second request is refused
        // until the running capture ends.
        if (_running) { Core.Log?.Msg("[world] a capture is already running."); return; }
        var existing = WorldData.Current;
        // A capture is skipped only when it was made on this same Application.version and both its
        // ground and its map picture loaded from disk; a capture missing either file is redone.
        if (!force && existing != null && existing.GameVersion == Application.version
            && existing.Ground != null && existing.Map != null)
        { Core.Log?.Msg($"[world] capture for game {existing.GameVersion} is present - skipping."); return; }
        MelonCoroutines.Start(Run());
    }

    /// <summary>
    /// The reading steps are synchronous; only the load wait, the settle delay and the ground
    /// sampling span frames.
    /// </summary>
    private static System.Collections.IEnumerator Run()
    {
        _running = true;

        // Wait up to five minutes for the save to finish loading.
        var wake = Time.realtimeSinceStartup + 300f;
        // Polls once a second, so the capture starts at most about a second after the load
        // finishes, plus the settle delay.
        while (!SaveIsUp())
        {
            if (Time.realtimeSinceStartup > wake)
            {
                Core.Log?.Warning("[world] the save never finished loading - no capture.");
                _running = false;
                yield break;
            }
            yield return new WaitForSeconds(1f);
        }
        // Give the freshly loaded world a moment to settle.
        yield return new WaitForSeconds(5f);

        // Declared outside the try because C# does not allow yield return inside a try block that
        // has a catch clause, so the ground sampling below has to run after it and needs these
        // values.
        WorldData w = null;
        byte[] art = null;
        try
        {
            w = new WorldData
            {
                GameVersion = Application.version,
                CapturedUtc = System.DateTime.UtcNow.ToString("o"),
            };
            // Must succeed before anything else, since ReadRegions and the ground sampling both
            // use MinX..MaxX and MinZ..MaxZ.
            if (!ReadExtent(w)) { _running = false; yield break; }

            // May be null; Save then writes no map.png and keeps the JSON.
            art = ReadMapPicture();
            ReadPlaces(w);
            ReadRegions(w);
            ReadVehicles(w);
            ReadNpcs(w);
        }
        catch (System.Exception e)
        {
            Core.Log?.Error("[world] capture failed: " + e);
            _running = false;
            yield break;
        }

        NavGround ground = null;
        // The callback assigns ground when sampling ends; it stays null if no walkable ground was
        // found.
        yield return NavGround.Sample(w.MinX, w.MinZ, w.MaxX, w.MaxZ, NavGround.DefaultCell, g => ground = g);
        if (ground == null) Core.Log?.Warning("[world] no walkable ground found - map clicks keep a flat height.");
        // Save also invalidates the cached WorldData, so the next WorldData.Current reads the new
        // files.
        WorldData.Save(w, art, ground);
        _running = false;
    }

    private static bool SaveIsUp()
    {
        if (!Singleton<LoadManager>.InstanceExists) return false;
        var lm = Singleton<LoadManager>.Instance;
        // Both are checked because a loaded game can still be loading again, and capturing then
        // would read a half-built scene.
        return lm.IsGameLoaded && !lm.IsLoading;
    }

    private static bool ReadExtent(WorldData w)
    {
        if (!Singleton<MapPositionUtility>.InstanceExists)
        {
            Core.Log?.Error("[world] MapPositionUtility is missing - no capture.");
            return false;
        }
        var margins = Singleton<MapPositionUtility>.Instance;
        if (margins.OriginPoint == null || margins.EdgePoint == null)
        {
            Core.Log?.Error("[world] the map origin or edge point is missing - no capture.");
            return false;
        }
        var origin = margins.OriginPoint.position;
        // The origin point is taken as the centre and its distance to the edge point as half the
        // side, so the extent is square. The distance is measured in 3D, so any height difference
        // between the two points adds to it.
        var half = Vector3.Distance(origin, margins.EdgePoint.position);
        // Below 10 m the two points are treated as unusable and nothing is captured.
        if (half < 10f)
        {
            Core.Log?.Error($"[world] the map spans only {half:0.0} m - no capture.");
            return false;
        }
        // Example: origin x 100 and half 500 give MinX -400 and MaxX 600.
        w.MinX = origin.x - half; w.MaxX = origin.x + half;
        w.MinZ = origin.z - half; w.MaxZ = origin.z + half;
        Core.Log?.Msg($"[world] map extent X {w.MinX:0.00}..{w.MaxX:0.00}, Z {w.MinZ:0.00}..{w.MaxZ:0.00} " +
                      $"(origin {origin.x:0.00}/{origin.z:0.00}, half {half:0.00} m).");
        return true;
    }

    // The phone map app's main sprite, scaled to a MapSize square PNG.
    private static byte[] ReadMapPicture()
    {
        if (!PlayerSingleton<Il2CppScheduleOne.UI.Phone.Map.MapApp>.InstanceExists)
        { Core.Log?.Warning("[world] the phone map app is missing - the map has no picture."); return null; }
        var sprite = PlayerSingleton<Il2CppScheduleOne.UI.Phone.Map.MapApp>.Instance.MainMapSprite;
        if (sprite == null || sprite.texture == null)
        { Core.Log?.Warning("[world] the phone map has no sprite - the map has no picture."); return null; }

        // A packed sprite covers only part of its texture, so blit just
        // that rect into a render texture and read it back from there.
        var src = sprite.texture;
        var r = sprite.textureRect;
        // The sprite's rect in UV terms. Example: a 2048 wide rect at x 1024 in a 4096 wide
        // texture gives scale 0.5 and offset 0.25.
        var uvScale = new Vector2(r.width / src.width, r.height / src.height);
        var uvOffset = new Vector2(r.x / src.width, r.y / src.height);

        var tmp = RenderTexture.GetTemporary(MapSize, MapSize, 0, RenderTextureFormat.ARGB32);
        // The active render texture is saved and restored in finally, because ReadPixels reads
        // from whatever is active.
        var prev = RenderTexture.active;
        Texture2D art = null;
        try
        {
            Graphics.Blit(src, tmp, uvScale, uvOffset);
            RenderTexture.active = tmp;
            art = new Texture2D(MapSize, MapSize, TextureFormat.RGBA32, false);
            art.ReadPixels(new Rect(0, 0, MapSize, MapSize), 0, 0);
            art.Apply();
            byte[] png = ImageConversion.EncodeToPNG(art);
            Core.Log?.Msg($"[world] map picture read: '{sprite.name}' {r.width}x{r.height} -> {MapSize}x{MapSize}, {png.Length / 1024} KB.");
            return png;
        }
        finally
        {
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(tmp);
            // The readback texture is only needed for encoding, so it is destroyed whether or not
            // encoding succeeded.
            if (art != null) Object.Destroy(art);
        }
    }

    private static void ReadPlaces(WorldData w)
    {
        int b = 0, p = 0, s = 0;

        // A building's place is its first door's access point when it has one.
        foreach (var building in Object.FindObjectsOfType<NPCEnterableBuilding>(true))
        {
            // Buildings with no name, or named in HiddenBuildings, never become places.
            if (building == null || string.IsNullOrWhiteSpace(building.BuildingName) || HiddenBuildings.Contains(building.BuildingName)) continue;
            var pos = building.transform.position;
            var doors = building.Doors;
            // A doorless building still becomes a place at its own transform position, and its
            // name is also recorded in Doorless.
            if (doors != null && doors.Length > 0 && doors[0] != null)
                pos = doors[0].AccessPoint != null ? doors[0].AccessPoint.position : doors[0].transform.position;
            else w.Doorless.Add(building.BuildingName);
            w.Places.Add(new Place { Kind = "building", Name = building.BuildingName, X = pos.x, Y = pos.y, Z = pos.z });
            b++;
        }
        foreach (var lot in Object.FindObjectsOfType<ParkingLot>(true))
        {
            if (lot == null) continue;
            var pos = lot.EntryPoint != null ? lot.EntryPoint.position : lot.transform.position;
            w.Places.Add(new Place { Kind = "parking", Name = lot.gameObject.name, X = pos.x, Y = pos.y, Z = pos.z });
            p++;
        }
        foreach (var set in Object.FindObjectsOfType<Il2CppScheduleOne.AvatarFramework.Animation.AvatarSeatSet>(true))
        {
            if (set == null) continue;
            var pos = set.transform.position;
            // Only seat sets carry a scene path; FindPlace can match on it before falling back to
            // the name.
            w.Places.Add(new Place { Kind = "seat", Name = set.gameObject.name, Path = ScenePath(set.transform), X = pos.x, Y = pos.y, Z = pos.z });
            s++;
        }
        // Sorting on Kind and Name joined together groups places by kind first, so buildings come
        // before parking lots and seats.
        w.Places.Sort((a, b2) => string.Compare(a.Kind + a.Name, b2.Kind + b2.Name, System.StringComparison.OrdinalIgnoreCase));
        Core.Log?.Msg($"[world] places: {b} buildings, {p} car parks, {s} seat sets.");
    }

    // The vehicle types are the vehicle manager's prefabs.
    private static void ReadVehicles(WorldData w)
    {
        if (!Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Vehicles.VehicleManager>.InstanceExists)
        { Core.Log?.Warning("[world] the vehicle manager is missing - Drive stops get no car list."); return; }
        var prefabs = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Vehicles.VehicleManager>.Instance.VehiclePrefabs;
        if (prefabs == null)
        { Core.Log?.Warning("[world] the vehicle manager has no prefab list - Drive stops get no car list."); return; }
        // A prefab with no code is skipped; one with no name is listed under its code.
        for (int i = 0; i < prefabs.Count; i++)
        {
            var v = prefabs[i];
            if (v == null || string.IsNullOrWhiteSpace(v.VehicleCode)) continue;
            w.Vehicles.Add(new VehicleType { Code = v.VehicleCode, Name = string.IsNullOrWhiteSpace(v.VehicleName) ? v.VehicleCode : v.VehicleName });
        }
        w.Vehicles.Sort((a, b) => string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));
        Core.Log?.Msg("[world] vehicles: " + string.Join(", ", w.Vehicles.ConvertAll(v => v.Code + " '" + v.Name + "'")) + ".");
    }

    // The contact list is the game's own NPC registry.
    private static void ReadNpcs(WorldData w)
    {
        var reg = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry;
        if (reg == null)
        { Core.Log?.Warning("[world] the NPC registry is missing - customers get no contact list."); return; }
        int skipped = 0;
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // The id check is case-insensitive, so ids differing only in case count as duplicates.
        foreach (var npc in reg)
        {
            // an empty or repeated id is skipped, so each id is listed once
            if (npc == null || string.IsNullOrWhiteSpace(npc.ID) || !seen.Add(npc.ID)) { skipped++; continue; }
            // Trimmed so a missing first or last name leaves no stray space; if both are empty the
            // id is used as the name.
            var full = (npc.FirstName + " " + npc.LastName).Trim();
            w.Npcs.Add(new NpcEntry { Id = npc.ID, Name = full.Length > 0 ? full : npc.ID, Region = npc.Region.ToString() });
        }
        w.Npcs.Sort((a, b) => string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));
        Core.Log?.Msg($"[world] npcs: {w.Npcs.Count} listed, {skipped} skipped (empty or duplicate id).");
    }

    // Which town region each cell of a RegionCell-sized grid over the map
    // extent lies in: one byte per cell, indexing RegionNames; NoRegion is
    // outside every region.
    private static void ReadRegions(WorldData w)
    {
        if (!Singleton<Il2CppScheduleOne.Map.Map>.InstanceExists) { Core.Log?.Warning("[world] the town map is missing - spawn points get no region."); return; }
        var regions = Singleton<Il2CppScheduleOne.Map.Map>.Instance.Regions;
        if (regions == null || regions.Length == 0) { Core.Log?.Warning("[world] the town map lists no regions - spawn points get no region."); return; }
        // Ceiling rounding lets the last partial cell still cover the extent's edge: 1001 m gives
        // 126 columns.
        int gw = Mathf.CeilToInt((w.MaxX - w.MinX) / RegionCell), gh = Mathf.CeilToInt((w.MaxZ - w.MinZ) / RegionCell);
        var grid = new byte[gw * gh];
        var names = new Dictionary<string, int>();
        int free = 0, missing = 0;
        for (int gz = 0; gz < gh; gz++)
            for (int gx = 0; gx < gw; gx++)
            {
                // Each cell is tested at its centre, at height 0, against the region outlines.
                var world = new Vector3(w.MinX + (gx + 0.5f) * RegionCell, 0f, w.MinZ + (gz + 0.5f) * RegionCell);
                byte hit = NoRegion;
                for (int i = 0; i < regions.Length; i++)
                {
                    var r = regions[i];
                    if (r == null || r.RegionBounds == null) { missing++; continue; }
                    if (!r.RegionBounds.IsPointInsidePolygon(world)) continue;
                    var name = r.Region.ToString();
                    // Codes are given in the order regions are first hit while scanning rows from
                    // MinZ upward, and RegionNames grows in step, so a byte value indexes
                    // RegionNames directly.
                    if (!names.TryGetValue(name, out int code)) { code = names.Count; names[name] = code; w.RegionNames.Add(name); }
                    hit = (byte)code;
                    // The first region containing the point wins, so where outlines overlap the
                    // earlier one in the array is kept.
                    break;
                }
                if (hit == NoRegion) free++;
                // Row-major from the MinZ, MinX corner; WorldData.RegionAt reads it back with the
                // same z * width + x index.
                grid[gz * gw + gx] = hit;
            }
        if (missing > 0) Core.Log?.Warning($"[world] {missing / (gw * gh)} region(s) have no outline and were skipped.");
        // RegionCell stays 0 when this method returns early, which is how RegionAt tells that no
        // grid was captured.
        w.RegionCell = RegionCell;
        w.RegionW = gw;
        w.RegionH = gh;
        w.Regions = System.Convert.ToBase64String(grid);
        Core.Log?.Msg($"[world] regions: {string.Join(", ", w.RegionNames)} on a {gw}x{gh} grid, {free} cells outside any region.");
    }

    // Buildings left out of the places list.
    private static readonly HashSet<string> HiddenBuildings = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "NPC Hiding Building",
    };

    /// <summary>
    /// Joins the names from the scene root down to t, for example "Town/Bench/SeatSet".
    /// </summary>
    private static string ScenePath(Transform t)
    {
        var parts = new List<string>();
        for (var cur = t; cur != null; cur = cur.parent) parts.Add(cur.name);
        parts.Reverse();
        return string.Join("/", parts);
    }
}
