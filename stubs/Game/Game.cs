// The stand-in game: boots the stand-in MelonLoader with the mods, loads the menu scene, runs
// frames, and answers the typed commands of README.md. Its town comes from town.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.MainMenu;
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
        private GameObject _menu;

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
            LoadResources();
            new GameObject("LoadManager").AddComponent<LoadManager>();
            var registry = new GameObject("Registry").AddComponent<Registry>();
            foreach (var i in _town["items"])
                registry.GetAllItems().Add(new ItemDefinition { ID = (string)i["id"], Name = (string)i["name"], Category = Enum.Parse<EItemCategory>((string)i["category"]) });
            Loader.Boot(UserData);
            Loader.Start(new Sideload.SideloadMod(), Sideload.SideloadMod.Melon);
            Loader.Start(new SideHustle.SideHustleMod(), SideHustle.SideHustleMod.Melon);
            // The save slots live beside UserData, as the game keeps them apart from the mods.
            LoadManager.SavesRoot = Path.Combine(Path.GetDirectoryName(UserData), "Saves");
            foreach (var save in _town["saves"])
            {
                var dir = Path.Combine(LoadManager.SavesRoot, "SaveGame_" + (int)save["slot"]);
                if (Directory.Exists(dir)) continue;
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "Game.json"), new JObject { ["OrganisationName"] = save["org"] }.ToString());
            }
            // MelonLoader itself loads every mod assembly in its Mods folder at startup. Here the
            // two mods are loaded by name from the program's own folder, after Sideload and
            // SideHustle were started directly.
            Loader.LoadMod(Path.Combine(AppContext.BaseDirectory, "Personnel.dll"));
            Loader.LoadMod(Path.Combine(AppContext.BaseDirectory, "Personify.dll"));
            LoadMenu();
            Loader.SceneLoaded(0, MenuScene);
        }

        /// <summary>The avatar assets (a small bitmap of its colour each, clear without one) and the product effects.</summary>
        private void LoadResources()
        {
            foreach (var folder in (JObject)_town["resources"])
                foreach (var asset in (JObject)folder.Value)
                    Resources.Add(folder.Key + "/" + asset.Key, Texture2D.Filled(4, 4, Color32Of((string)asset.Value, 255)));
            foreach (var e in _town["effects"])
                Resources.Add($"Properties/Tier{(int)e["tier"]}/{(string)e["id"]}", new Effect { ID = (string)e["id"], Name = (string)e["name"], Tier = (int)e["tier"] });
        }

        private static Color32 Color32Of(string hex, byte alpha)
        {
            if (hex == null) return new Color32(0, 0, 0, 0);
            var v = Convert.ToInt32(hex.TrimStart('#'), 16);
            return new Color32((byte)(v >> 16), (byte)(v >> 8), (byte)v, alpha);
        }

        private static Color ColorOf(string hex) => Color32Of(hex, 255);

        /// <summary>The main menu: its character stands there in the look of town.json.</summary>
        private void LoadMenu()
        {
            var c = _town["menuCharacter"];
            _menu = new GameObject("MainMenuRig");
            var avatar = _menu.AddComponent<Avatar>();
            _menu.AddComponent<MainMenuRig>().Avatar = avatar;
            List<AvatarLayer> Layers(string key) => c[key].Select(l => new AvatarLayer { Path = (string)l[0], Tint = ColorOf((string)l[1]) }).ToList();
            avatar.LoadAvatarSettings(new AvatarSettings
            {
                Gender = (float)c["gender"], Height = (float)c["height"], Weight = (float)c["weight"],
                SkinColor = ColorOf((string)c["skin"]), HairPath = (string)c["hair"], HairColor = ColorOf((string)c["hairColor"]),
                EyebrowScale = 1, EyebrowThickness = 1, LeftEyeLidColor = ColorOf((string)c["skin"]), RightEyeLidColor = ColorOf((string)c["skin"]),
                LeftEyeTop = 0.5f, LeftEyeBottom = 0.5f, RightEyeTop = 0.5f, RightEyeBottom = 0.5f,
                EyeballMaterial = "Default", EyeBallTint = ColorOf("#FFFFFF"), PupilDilation = 1,
                FaceLayers = Layers("face"), BodyLayers = Layers("body"), Accessories = Layers("accessories"),
            });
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
            UnityEngine.Object.Destroy(_menu);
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
            // Unity's Sprite has read-only texture and textureRect and is built through
            // Sprite.Create; this stub lets them be set in an initializer.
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
                var go = Spawn((string)n["first"] + " " + (string)n["last"], n["pos"]);
                NPC npc = (string)n["role"] switch
                {
                    "police" => go.AddComponent<Il2CppScheduleOne.Police.PoliceOfficer>(),
                    "dealer" => go.AddComponent<Il2CppScheduleOne.Economy.Dealer>(),
                    "supplier" => go.AddComponent<Il2CppScheduleOne.Economy.Supplier>(),
                    _ => go.AddComponent<NPC>(),
                };
                if ((string)n["role"] == "customer") go.AddComponent<Il2CppScheduleOne.Economy.Customer>();
                npc.Avatar = go.AddComponent<Avatar>();
                npc.Avatar.LoadAvatarSettings(new AvatarSettings
                {
                    SkinColor = ColorOf((string)n["skin"]), HairPath = (string)n["hair"], HairColor = ColorOf("#2E1E14"),
                    BodyLayers = { new AvatarLayer { Path = "Avatar/Layers/Top/Hoodie", Tint = ColorOf("#808080") } },
                });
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
                    if (rest == MainScene) LoadSave();
                    else { UnloadSave(); if (_menu == null) LoadMenu(); }
                    Loader.SceneLoaded(rest == MainScene ? 1 : 0, rest);
                    return "scene " + rest;
                case "call":
                    var call = rest.Split(' ', 3);
                    if (call.Length < 2) return "usage: call <surface-or-app> <name> [arg]";
                    var target = CallTarget.Find(call[0]);
                    if (target == null) return "no app or surface " + call[0];
                    return target.Call(call[1], call.Length > 2 ? call[2].Replace("\\n", "\n") : "") ?? "no handler for " + call[1];
                case "hub":
                    return string.Join("\n", SideHustle.API.Gamemodes.Select(g => $"{g.Id}  {g.DisplayName} - {g.Description}"
                        + (g.IconResource != null ? $" (icon {g.IconResource})" : "") + (SideHustle.API.Running == g ? " [running]" : "")));
                case "launch":
                    return SideHustle.API.Launch(rest) ? "launched " + rest : "no gamemode " + rest + " to launch";
                case "exit":
                    return SideHustle.API.ExitToHub() ? "in the hub" : "already in the hub";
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
