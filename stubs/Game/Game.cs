// The stand-in game: boots the stand-in MelonLoader with the mods, loads the menu scene, runs
// frames, and answers the typed commands of README.md. Its town comes from town.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone.Map;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using Newtonsoft.Json.Linq;
using Sideload.Api;
using UnityEngine;

namespace StandIn
{
    public sealed class Game
    {
        public const string MenuScene = "Menu";
        public const string MainScene = "Main";

        public string UserData { get; }
        private readonly string _townFile;
        private JObject _town;
        /// <summary>The objects of the main scene, gone when the menu loads again.</summary>
        private readonly List<GameObject> _scene = new();

        public Game(string userData, string townFile)
        {
            UserData = Path.GetFullPath(userData);
            _townFile = Path.GetFullPath(townFile);
        }

        /// <summary>Loads the town, starts the loader with the mods in the game's folder, then the menu.</summary>
        public void Boot()
        {
            _town = JObject.Parse(File.ReadAllText(_townFile));
            Application.version = (string)_town["gameVersion"];
            LoadGround((JObject)_town["ground"]);
            new GameObject("LoadManager").AddComponent<LoadManager>();
            Loader.Boot(UserData);
            Loader.Start(new Sideload.SideloadMod(), Sideload.SideloadMod.Melon);
            Loader.LoadMod(Path.Combine(AppContext.BaseDirectory, "Personify.dll"));
            Loader.SceneLoaded(0, MenuScene);
        }

        private static void LoadGround(JObject g)
        {
            Ground.Height = (float)g["height"];
            Ground.MinX = (float)g["minX"]; Ground.MinZ = (float)g["minZ"];
            Ground.MaxX = (float)g["maxX"]; Ground.MaxZ = (float)g["maxZ"];
            Ground.Blocked.Clear();
            foreach (var b in g["blocked"] ?? new JArray())
                Ground.Blocked.Add(((float)b[0], (float)b[1], (float)b[2], (float)b[3]));
        }

        private static Vector3 V(JToken t) => new((float)t[0], (float)t[1], (float)t[2]);

        private GameObject Spawn(string name, JToken pos, Transform parent = null)
        {
            var go = new GameObject(name);
            if (pos != null) go.transform.position = V(pos);
            go.transform.SetParent(parent, true);
            if (parent == null) _scene.Add(go);
            return go;
        }

        /// <summary>A save loads: the town's objects come up, then the main scene's hooks run.</summary>
        private void LoadSave()
        {
            UnloadSave();
            var map = (JObject)_town["map"];
            var util = Spawn("MapPositionUtility", null).AddComponent<MapPositionUtility>();
            var half = (float)map["half"];
            util.OriginPoint = Spawn("Origin", map["origin"], util.transform).transform;
            util.EdgePoint = Spawn("Edge", null, util.transform).transform;
            util.EdgePoint.position = util.OriginPoint.position + new Vector3(half, 0, 0);

            var player = Spawn("Player", _town["player"]["pos"]);
            player.AddComponent<Player>();
            player.AddComponent<PlayerMovement>();
            player.transform.rotation = Quaternion.Euler(0, (float)_town["player"]["yaw"], 0);
            Spawn("TimeManager", null).AddComponent<TimeManager>().CurrentTime = (int)_town["time"];

            var sprite = (JObject)map["sprite"];
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(tex, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(_townFile), (string)sprite["file"])));
            var r = sprite["rect"];
            Spawn("Phone", null).AddComponent<MapApp>().MainMapSprite = new Sprite
            {
                name = (string)sprite["name"], texture = tex,
                textureRect = new Rect((float)r[0], (float)r[1], (float)r[2], (float)r[3]),
            };

            Spawn("Map", null).AddComponent<Map>().Regions = _town["regions"].Select(t =>
            {
                var zone = new PolygonalZone();
                zone.Points.AddRange(t["outline"].Select(p => new Vector2((float)p[0], (float)p[1])));
                return new MapRegionData { Region = Enum.Parse<EMapRegion>((string)t["region"]), RegionBounds = zone };
            }).ToArray();

            foreach (var b in _town["buildings"])
            {
                var building = Spawn((string)b["name"], b["pos"]).AddComponent<NPCEnterableBuilding>();
                building.BuildingName = (string)b["name"];
                if (b["door"] == null) continue;
                var door = Spawn("Door", b["door"], building.transform).AddComponent<StaticDoor>();
                door.AccessPoint = Spawn("AccessPoint", b["door"], door.transform).transform;
                building.Doors = new[] { door };
            }
            foreach (var p in _town["parking"])
            {
                var lot = Spawn((string)p["name"], p["pos"]).AddComponent<ParkingLot>();
                lot.EntryPoint = Spawn("Entry", p["entry"], lot.transform).transform;
            }
            foreach (var s in _town["seats"])
            {
                Transform parent = null;
                foreach (var name in s["path"]) parent = Spawn((string)name, null, parent).transform;
                Spawn((string)s["name"], s["pos"], parent).AddComponent<AvatarSeatSet>();
            }
            var vehicles = Spawn("VehicleManager", null).AddComponent<VehicleManager>();
            foreach (var v in _town["vehicles"])
            {
                var prefab = new GameObject((string)v["code"]).AddComponent<LandVehicle>();
                prefab.VehicleCode = (string)v["code"];
                prefab.VehicleName = (string)v["name"];
                vehicles.VehiclePrefabs.Add(prefab);
            }
            foreach (var n in _town["npcs"])
            {
                var npc = Spawn((string)n["first"] + " " + (string)n["last"], n["pos"]).AddComponent<NPC>();
                npc.ID = (string)n["id"];
                npc.FirstName = (string)n["first"];
                npc.LastName = (string)n["last"];
                npc.Region = Enum.Parse<EMapRegion>((string)n["region"]);
                npc.transform.rotation = Quaternion.Euler(0, (float?)n["yaw"] ?? 0, 0);
                NPCManager.NPCRegistry.Add(npc);
            }
            LoadManager.Instance.IsGameLoaded = true;
        }

        private void UnloadSave()
        {
            foreach (var go in _scene) UnityEngine.Object.Destroy(go);
            _scene.Clear();
            NPCManager.NPCRegistry.Clear();
            LoadManager.Instance.IsGameLoaded = false;
        }

        /// <summary>Runs one typed command and answers it.</summary>
        public string Execute(string line)
        {
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";
            var rest = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "frames":
                    if (!int.TryParse(rest, out var n) || n < 0) return "usage: frames <n>";
                    for (var i = 0; i < n; i++) Loader.Frame();
                    return $"frame {Time.frameCount}";
                case "scene":
                    if (rest.Length == 0) return "usage: scene <name>";
                    if (rest == MainScene) LoadSave(); else UnloadSave();
                    Loader.SceneLoaded(rest == MainScene ? 1 : 0, rest);
                    return "scene " + rest;
                case "call":
                    var call = rest.Split(' ', 3);
                    if (call.Length < 2) return "usage: call <surface-or-app> <name> [arg]";
                    var target = Apps.Find(call[0]);
                    if (target == null) return "no app or surface " + call[0];
                    return target.Call(call[1], call.Length > 2 ? call[2].Replace("\\n", "\n") : "") ?? "no handler for " + call[1];
                case "player":
                    var p = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    if (p.Length < 3 || Player.Local == null) return "usage (in a save): player <x> <y> <z> [yaw]";
                    Player.Local.transform.position = new Vector3(p[0], p[1], p[2]);
                    if (p.Length > 3) Player.Local.transform.rotation = Quaternion.Euler(0, p[3], 0);
                    return "player at " + Player.Local.transform.position;
                case "time":
                    if (!int.TryParse(rest, out var hhmm) || !TimeManager.InstanceExists) return "usage (in a save): time <hhmm>";
                    TimeManager.Instance.CurrentTime = hhmm;
                    return "time " + hhmm.ToString("0000");
                case "console":
                    Il2CppScheduleOne.Console.SubmitCommand(rest);
                    return "";
                case "quit":
                    Loader.Quit();
                    return "bye";
                default:
                    return "unknown command: " + parts[0];
            }
        }
    }
}
