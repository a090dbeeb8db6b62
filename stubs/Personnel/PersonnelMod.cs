// Stand-in for the Personnel mod: it loads the NPC packs installed under
// <UserData>/Personnel/Packs and, when a save loads, tells Personify which NPCs the game has
// (World/npcs.json) and which of them can be copied or replaced (World/templates.json).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Police;
using MelonLoader;
using MelonLoader.Utils;
using Newtonsoft.Json.Linq;
using UnityEngine;

[assembly: MelonInfo(typeof(Personnel.PersonnelMod), "Personnel", "2.6.0", "stand-in")]

namespace Personnel
{
    public sealed class PersonnelMod : MelonMod
    {
        internal static MelonLogger.Instance Log;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            API.Reload();
            Cards.CardsApi.StartServer();
        }

        public override void OnUpdate() => Cards.CardsApi.Tick();

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            if (sceneName != "Main") return;
            API.Reload();
            WriteWorldFiles();
        }

        internal static string Root => Path.Combine(MelonEnvironment.UserDataDirectory, "Personnel");
        internal static string PacksRoot => Path.Combine(Root, "Packs");

        /// <summary>Every installed pack's manifest, by its folder name.</summary>
        internal static IEnumerable<(string folder, JObject manifest)> Packs()
        {
            if (!Directory.Exists(PacksRoot)) yield break;
            foreach (var dir in Directory.GetDirectories(PacksRoot).OrderBy(d => d))
            {
                var file = Path.Combine(dir, "manifest.json");
                if (dir.EndsWith(".installing") || !File.Exists(file)) continue;
                JObject m;
                try { m = JObject.Parse(File.ReadAllText(file)); }
                catch (System.Exception e) { Log.Warning($"{file} is unreadable: {e.Message}"); continue; }
                yield return (Path.GetFileName(dir), m);
            }
        }

        internal static IEnumerable<(string folder, JObject npc)> PackNpcs() =>
            Packs().SelectMany(p => (p.manifest["npcs"] as JArray ?? new JArray()).OfType<JObject>().Select(n => (p.folder, n)));

        internal static string RoleOf(NPC npc) =>
            npc is PoliceOfficer ? "police" : npc is Dealer ? "dealer" : npc is Supplier ? "supplier"
            : npc.GetComponent<Customer>() != null ? "customer" : "civilian";

        /// <summary>Why a vanilla NPC may not be replaced, or null.</summary>
        internal static string BlockedReason(NPC npc) => npc is PoliceOfficer ? "officers are run by the police station" : null;

        /// <summary>The vanilla NPCs of the last loaded save that may not be replaced, with the reason.</summary>
        internal static readonly Dictionary<string, string> Blocked = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>The game's NPCs and the installed pack NPCs, for Personify's pickers and templates.</summary>
        private static void WriteWorldFiles()
        {
            var dir = Path.Combine(MelonEnvironment.UserDataDirectory, "Personify", "World");
            Directory.CreateDirectory(dir);
            var catalog = new JArray();
            var templates = new JArray();
            var packNpcs = PackNpcs().ToList();
            foreach (var npc in NPCManager.NPCRegistry)
            {
                var name = (npc.FirstName + " " + npc.LastName).Trim();
                var role = RoleOf(npc);
                if (BlockedReason(npc) is { } reason) Blocked[npc.ID] = reason;
                catalog.Add(new JObject { ["id"] = npc.ID, ["name"] = name, ["region"] = npc.Region.ToString(), ["role"] = role, ["source"] = "vanilla" });
                var by = packNpcs.FirstOrDefault(p => (string)p.npc["replaces"] == npc.ID);
                var body = new JObject { ["id"] = npc.ID, ["name"] = name, [role == "civilian" ? "behavior" : role] = new JObject() };
                if (npc.Avatar?.CurrentSettings != null) body["appearance"] = Looks.ToJson(npc.Avatar.CurrentSettings);
                templates.Add(new JObject
                {
                    ["id"] = npc.ID, ["name"] = name, ["role"] = role, ["region"] = npc.Region.ToString(),
                    ["blocked"] = BlockedReason(npc), ["replacedBy"] = by.npc == null ? null : by.folder + "/" + (string)by.npc["id"],
                    ["npc"] = body,
                });
            }
            foreach (var (folder, npc) in packNpcs.Where(p => p.npc["replaces"] == null))
                catalog.Add(new JObject { ["id"] = (string)npc["id"], ["name"] = (string)npc["name"], ["region"] = (string)npc["spawn"]?["region"] ?? "", ["role"] = Looks.RoleOf(npc), ["source"] = "personnel" });
            File.WriteAllText(Path.Combine(dir, "npcs.json"), new JObject { ["npcs"] = catalog }.ToString());
            File.WriteAllText(Path.Combine(dir, "templates.json"), new JObject { ["npcs"] = templates }.ToString());
            Log.Msg($"World/npcs.json ({catalog.Count} NPCs) and World/templates.json ({templates.Count}) written for Personify.");
        }
    }

    /// <summary>A look in pack JSON and on an avatar, both ways.</summary>
    internal static class Looks
    {
        internal static string RoleOf(JObject npc) =>
            npc["police"] != null ? "police" : npc["dealer"] != null ? "dealer" : npc["supplier"] != null ? "supplier"
            : npc["customer"] != null ? "customer" : "civilian";

        private static string Hex(Color c) => $"#{(int)(c.r * 255 + 0.5f):X2}{(int)(c.g * 255 + 0.5f):X2}{(int)(c.b * 255 + 0.5f):X2}";

        private static Color ColorOf(JToken t)
        {
            var s = ((string)t ?? "").TrimStart('#');
            if (s.Length != 6 || !int.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out var v)) return Color.white;
            return new Color(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f);
        }

        internal static JObject ToJson(AvatarSettings s)
        {
            JArray Layers(List<AvatarLayer> list, string colour) =>
                new(list.Select(l => new JObject { ["path"] = l.Path, [colour] = Hex(l.Tint) }));
            return new JObject
            {
                ["gender"] = s.Gender, ["height"] = s.Height, ["weight"] = s.Weight,
                ["skinColor"] = Hex(s.SkinColor), ["hairPath"] = s.HairPath, ["hairColor"] = Hex(s.HairColor),
                ["faceLayers"] = Layers(s.FaceLayers, "tint"), ["bodyLayers"] = Layers(s.BodyLayers, "tint"),
                ["accessories"] = Layers(s.Accessories, "color"),
            };
        }

        /// <summary>The avatar settings of a pack NPC's look; layer pictures are resolved under the pack folder.</summary>
        internal static AvatarSettings FromJson(JObject a, string packDir)
        {
            List<AvatarLayer> Layers(JToken list, string colour) =>
                (list as JArray ?? new JArray()).OfType<JObject>().Select(l => new AvatarLayer
                {
                    Path = (string)l["file"] is { Length: > 0 } file ? Path.Combine(packDir, file) : (string)l["path"],
                    Tint = ColorOf(l[colour] ?? l["tint"]),
                }).ToList();
            float F(string key, float d) => (float?)a[key] ?? d;
            return new AvatarSettings
            {
                Gender = F("gender", 0), Height = F("height", 1), Weight = F("weight", 0.5f),
                SkinColor = ColorOf(a["skinColor"]), HairPath = (string)a["hairPath"], HairColor = ColorOf(a["hairColor"]),
                EyebrowScale = F("eyebrowScale", 1), EyebrowThickness = F("eyebrowThickness", 1),
                LeftEyeLidColor = ColorOf(a["leftEyeLidColor"] ?? a["skinColor"]), RightEyeLidColor = ColorOf(a["rightEyeLidColor"] ?? a["skinColor"]),
                EyeballMaterial = (string)a["eyeballMaterial"], EyeBallTint = ColorOf(a["eyeBallTint"]), PupilDilation = F("pupilDilation", 1),
                FaceLayers = Layers(a["faceLayers"], "tint"), BodyLayers = Layers(a["bodyLayers"], "tint"), Accessories = Layers(a["accessories"], "color"),
            };
        }
    }
}
