using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Personify.Editor.World
{
    /// <summary>
    /// The captured map: its places, vehicles, NPCs and districts.
    ///
    /// The JSON is written next to the mod together with the map picture and the ground, so a
    /// game update only needs a fresh capture. The JSON is the source of truth; the map picture
    /// is its visual and <see cref="NavGround"/> is its ground.
    /// </summary>
    public sealed class WorldData
    {
        /// <summary>Increase whenever the shape of the capture changes.</summary>
        public const int FormatVersion = 3;

        [JsonProperty("format")]         public int  Format { get; set; } = FormatVersion;
        [JsonProperty("gameVersion")]    public string GameVersion { get; set; } = "";
        [JsonProperty("capturedUtc")]    public string CapturedUtc { get; set; } = "";

        /// <summary>
        /// The rectangle the map covers, in world coordinates.
        ///
        /// XZ is the ground plane, Y is height. A map position maps linearly onto this rectangle.
        /// </summary>
        [JsonProperty("minX")] public float MinX { get; set; }
        [JsonProperty("minZ")] public float MinZ { get; set; }
        [JsonProperty("maxX")] public float MaxX { get; set; }
        [JsonProperty("maxZ")] public float MaxZ { get; set; }

        [JsonProperty("places")]   public List<Place>      Places   { get; set; } = new List<Place>();
        [JsonProperty("vehicles")] public List<VehicleType> Vehicles { get; set; } = new List<VehicleType>();
        [JsonProperty("npcs")]     public List<NpcEntry>   Npcs    { get; set; } = new List<NpcEntry>();
        /// <summary>The buildings the capture found without a door, which no NPC can enter.</summary>
        [JsonProperty("doorless")] public List<string>     Doorless { get; set; } = new List<string>();

        /// Side length, in metres, of one cell of the region grid, or 0 without one.
        [JsonProperty("regionCell")] public float RegionCell { get; set; }
        [JsonProperty("regionW")]    public int   RegionW    { get; set; }
        [JsonProperty("regionH")]    public int   RegionH    { get; set; }

        /// <summary>The district names a grid entry indexes into, in order.</summary>
        [JsonProperty("regionNames")] public List<string> RegionNames { get; set; } = new List<string>();

        /// <summary>
        /// The district each grid cell lies in: one byte per cell, base64 (row by row from the
        /// south-west corner, indexing RegionNames). Empty without a grid.
        /// </summary>
        [JsonProperty("regions")] public string Regions { get; set; } = "";

        /// <summary>The decoded grid, once.</summary>
        private byte[] _regionBytes;

        // Runtime only: the picture and the ground are files beside the JSON, not JSON.

        [JsonIgnore] public Texture2D Map    { get; private set; }
        [JsonIgnore] public NavGround Ground { get; private set; }

        // ---------------------------------------------------------------- paths & cache

        public static string Dir => Path.Combine(Paths.Root, "World");
        private static string JsonFile => Path.Combine(Dir, "world.json");
        private static string MapFile  => Path.Combine(Dir, "map.png");
        private static string NavFile  => Path.Combine(Dir, "ground.bin");

        private static WorldData _current;
        private static bool      _loadTried;

        /// <summary>The captured world, or null if nothing has been captured yet.</summary>
        public static WorldData Current
        {
            get
            {
                if (_current == null && !_loadTried)
                {
                    _loadTried = true;
                    // Loading is tried once per invalidation, so a missing or broken capture does
                    // not re-read the disk on every access; only Invalidate clears the flag.
                    _current = Load();
                }
                return _current;
            }
        }

        /// <summary>
        /// Forgets the loaded world so the next <see cref="Current"/> re-reads the files.
        ///
        /// The map picture is recreated every time the world is loaded, so the old one is
        /// destroyed here rather than leaked.
        /// </summary>
        public static void Invalidate()
        {
            // Only the texture is destroyed here; the ground and the cached region bytes go with
            // the dropped WorldData instance.
            if (_current?.Map != null) UnityEngine.Object.Destroy(_current.Map);
            _current = null;
            _loadTried = false;
        }

        // ---------------------------------------------------------------- load / save

        private static WorldData Load()
        {
            try
            {
                if (!File.Exists(JsonFile))
                {
                    Core.Log?.Msg($"[world] no captured world yet ({JsonFile}).");
                    return null;
                }

                var w = JsonConvert.DeserializeObject<WorldData>(File.ReadAllText(JsonFile));
                // A capture of another shape is refused outright rather than partly read, so
                // Current stays null until the world is captured again.
                if (w == null || w.Format != FormatVersion)
                {
                    Core.Log?.Warning($"[world] world.json has another format - capture it again by loading a save.");
                    return null;
                }

                if (File.Exists(MapFile))
                {
                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's
                    // own dimensions.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (ImageConversion.LoadImage(tex, File.ReadAllBytes(MapFile)))
                    {
                        // Clamp so samples past the edge do not wrap around to the other side.
                        tex.wrapMode = TextureWrapMode.Clamp;
                        w.Map = tex;
                    }
                    else
                    {
                        Core.Log?.Warning("[world] map.png could not be decoded.");
                        // The texture was created before decoding, so a failed decode must destroy
                        // it or it would stay alive with nothing referring to it.
                        UnityEngine.Object.Destroy(tex);
                    }
                }
                else
                {
                    Core.Log?.Warning("[world] map.png is missing - the map shows without its picture.");
                }

                // The ground is loaded independently of the picture; either may be absent while
                // the JSON still loads.
                w.Ground = NavGround.Load(NavFile);

                Core.Log?.Msg($"[world] loaded: game {w.GameVersion}, {w.Places.Count} places, " +
                              $"{w.Npcs.Count} npcs, map {(w.Map != null ? $"{w.Map.width}x{w.Map.height}" : "none")}, " +
                              $"ground {(w.Ground != null ? $"{w.Ground.WalkableCells} walkable cells" : "none")}.");
                return w;
            }
            catch (Exception e)
            {
                Core.Log?.Error("[world] loading the captured world failed: " + e.Message);
                return null;
            }
        }

        /// <summary>Writes the capture to disk.</summary>
        public static bool Save(WorldData w, byte[] mapPng, NavGround ground)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // The JSON is written first, so a failure while writing the picture or ground
                // leaves a new JSON beside older companion files.
                File.WriteAllText(JsonFile, JsonConvert.SerializeObject(w, Formatting.Indented));
                if (mapPng != null)  File.WriteAllBytes(MapFile, mapPng);
                if (ground != null)  ground.Save(NavFile);

                // Invalidating after the writes makes the next Current read all three files
                // together.
                Invalidate();   // the loaded copy is now out of date

                Core.Log?.Msg($"[world] saved capture: {w.Places.Count} places, " +
                              $"map {(mapPng != null ? (mapPng.Length / 1024) + " KB" : "missing")}, " +
                              $"ground {(ground != null ? ground.WalkableCells + " walkable cells" : "missing")} -> {Dir}");
                return true;
            }
            catch (Exception e)
            {
                Core.Log?.Error("[world] saving the capture failed: " + e.Message);
                return false;
            }
        }

        // ---------------------------------------------------------------- world <-> map

        /// <summary>Map position (0..1, v from the bottom) for a world position.</summary>
        public Vector2 ToMap(Vector3 world) => new Vector2(
            Mathf.InverseLerp(MinX, MaxX, world.x), Mathf.InverseLerp(MinZ, MaxZ, world.z));

        /// <summary>World position for a map position (0..1, v from the bottom).</summary>
        public Vector3 ToWorld(Vector2 map) => new Vector3(
            Mathf.LerpUnclamped(MinX, MaxX, map.x), 0f, Mathf.LerpUnclamped(MinZ, MaxZ, map.y));

        /// <summary>
        /// Lifts a world position onto the captured ground.
        ///
        /// <c>snapped</c> is false when the ground is unknown or no nearby walkable point is
        /// found; the position is then returned unchanged.
        /// </summary>
        public Vector3 SnapToGround(Vector3 world, out bool snapped)
        {
            snapped = false;
            if (Ground == null) return world;
            // When a point is found, the returned position is the ground point, so its height
            // replaces the input height.
            if (Ground.TryNearest(world.x, world.z, out var p))
            {
                snapped = true;
                return p;
            }
            return world;
        }

        // ---------------------------------------------------------------- queries

        /// <summary>The nearest captured place of <paramref name="kind"/> (or any, if null).</summary>
        public Place NearestPlace(Vector3 world, string kind, float maxDistance)
        {
            Place best = null;
            // Comparing squared distances avoids a square root per place. A place exactly at
            // maxDistance is not taken, because the test is strict.
            float bestSq = maxDistance * maxDistance;
            foreach (var p in Places)
            {
                if (kind != null && p.Kind != kind) continue;
                // Only X and Z are compared, so height differences never affect which place is
                // nearest.
                float dx = p.X - world.x, dz = p.Z - world.z;
                float sq = dx * dx + dz * dz;
                if (sq < bestSq) { bestSq = sq; best = p; }
            }
            return best;
        }

        /// <summary>Finds a stable target: by the game's property <c>Path</c> if we have one.</summary>
        public Place FindPlace(string kind, string name, string path = null)
        {
            // The game's own id is tried first, then the name.
            if (!string.IsNullOrEmpty(path))
            {
                // Kind must still match on the path lookup, so two places of different kinds may
                // share a path.
                var byId = Places.Find(p => p.Kind == kind &&
                    string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase));
                if (byId != null) return byId;
            }
            // Without a usable path match, an empty name never matches anything.
            if (string.IsNullOrEmpty(name)) return null;
            return Places.Find(p => p.Kind == kind && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The district <paramref name="world"/> lies in, or null when the grid has not been
        /// captured.
        /// </summary>
        public string RegionAt(Vector3 world)
        {
            // Every grid dimension must be positive and the grid present, or there is nothing to
            // index.
            if (RegionCell <= 0f || RegionW <= 0 || RegionH <= 0 || string.IsNullOrEmpty(Regions)) return null;

            if (_regionBytes == null)
            {
                try { _regionBytes = Convert.FromBase64String(Regions); }
                catch (FormatException e)
                {
                    Core.Log?.Warning("[world] the region grid is damaged: " + e.Message);
                    // Clearing Regions makes the early return above fire next time, so a damaged
                    // grid is reported only once.
                    Regions = "";
                    return null;
                }
            }

            // Clamping puts points outside the rectangle into the nearest edge cell. For example,
            // with MinX 0 and RegionCell 50, x = 120 falls in column 2.
            int x = Mathf.Clamp(Mathf.FloorToInt((world.x - MinX) / RegionCell), 0, RegionW - 1);
            int z = Mathf.Clamp(Mathf.FloorToInt((world.z - MinZ) / RegionCell), 0, RegionH - 1);

            int i = z * RegionW + x;
            // The decoded grid may be shorter than RegionW × RegionH; cells past its end give no
            // district.
            if (i >= _regionBytes.Length) return null;

            int n = _regionBytes[i];
            // A byte with no matching name gives null instead of throwing.
            return n < RegionNames.Count ? RegionNames[n] : null;
        }

        /// <summary>"near X" for the nearest place within range, or null if nothing is close.</summary>
        public string NearestPlaceName(Vector3 world)
        {
            // "Nearby" means within 25 metres on the ground plane, for any kind of place.
            var p = NearestPlace(world, null, 25f);
            return p == null ? null : "near " + p.Label;
        }
    }
}
