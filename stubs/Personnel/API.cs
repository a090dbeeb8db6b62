// Stand-in for Personnel's runtime API (Personnel.API): the NPC definitions of the installed
// packs, and a definition's look put on a live avatar.
using System.Collections.Generic;
using System.IO;
using Il2CppScheduleOne.AvatarFramework;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Personnel
{
    /// <summary>One NPC of an installed pack.</summary>
    public sealed class NpcDefinition
    {
        public string Id { get; internal set; }
        public string PackDir { get; internal set; }
        public JObject Json { get; internal set; }
    }

    public static class API
    {
        private static readonly Dictionary<string, NpcDefinition> _definitions = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Reads the installed packs again.</summary>
        public static void Reload()
        {
            _definitions.Clear();
            foreach (var (folder, npc) in PersonnelMod.PackNpcs())
            {
                var id = (string)npc["id"];
                if (!string.IsNullOrEmpty(id))
                    _definitions[id] = new NpcDefinition { Id = id, PackDir = Path.Combine(PersonnelMod.PacksRoot, folder), Json = npc };
            }
            PersonnelMod.Log?.Msg($"{_definitions.Count} NPC definition(s) loaded.");
        }

        public static bool TryGet(string id, out NpcDefinition definition) => _definitions.TryGetValue(id ?? "", out definition);

        public static bool ApplyAppearance(Avatar avatar, NpcDefinition definition)
        {
            if (avatar == null || definition?.Json["appearance"] is not JObject look) return false;
            avatar.LoadAvatarSettings(Looks.FromJson(look, definition.PackDir));
            return true;
        }

        /// <summary>The definition's bone scales; bones it does not name keep scale 1.</summary>
        public static bool ApplyDistortion(Avatar avatar, NpcDefinition definition)
        {
            if (avatar == null) return false;
            var dist = definition?.Json["appearance"]?["distortion"] as JObject ?? new JObject();
            foreach (var bone in avatar.Bones)
            {
                var b = dist[bone.name] as JObject;
                bone.localScale = b == null ? new Vector3(1, 1, 1)
                    : (bool?)b["hide"] == true ? Vector3.zero
                    : new Vector3((float?)b["scaleX"] ?? 1, (float?)b["scaleY"] ?? 1, (float?)b["scaleZ"] ?? 1);
            }
            return true;
        }
    }
}
