// Stand-in for Personnel's NPC cards (Personnel.Cards.CardsApi): a card is a PNG of the card's art
// that carries one NPC in a text chunk - its pack entry, the card's meta, the contact picture and
// the layer pictures. Installed cards live in the pack Packs/Cards, each card's files under its code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BigGustave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Personnel.Cards
{
    public static partial class CardsApi
    {
        private const string Keyword = "personnel-card";
        /// <summary>The card art's width; its height follows from the pixels.</summary>
        private const int ArtWidth = 900;
        private const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        private static bool _pendingRestart;

        private static string CardsPack => Path.Combine(PersonnelMod.PacksRoot, "Cards");
        private static string CardsManifest => Path.Combine(CardsPack, "manifest.json");

        public static string NewCode()
        {
            var code = new char[6];
            for (var i = 0; i < code.Length; i++) code[i] = CodeLetters[RandomNumberGenerator.GetInt32(CodeLetters.Length)];
            return new string(code);
        }

        /// <summary>The same entry, picture and layers always give the same hash.</summary>
        public static string ContentHash(string npcJson, byte[] portraitPng, Dictionary<string, byte[]> layers)
        {
            using var sha = SHA256.Create();
            var all = new MemoryStream();
            void Add(byte[] b) { all.Write(BitConverter.GetBytes(b.Length)); all.Write(b); }
            Add(Encoding.UTF8.GetBytes(npcJson ?? ""));
            Add(portraitPng ?? new byte[0]);
            foreach (var l in (layers ?? new()).OrderBy(l => l.Key, StringComparer.Ordinal)) { Add(Encoding.UTF8.GetBytes(l.Key)); Add(l.Value); }
            return Convert.ToHexString(sha.ComputeHash(all.ToArray())).ToLowerInvariant().Substring(0, 16);
        }

        /// <summary>The card file: the art (RGBA, rows from the top) as a PNG carrying the NPC.</summary>
        public static byte[] WriteCard(byte[] art, string npcJson, string metaJson, byte[] portraitPng, Dictionary<string, byte[]> layers)
        {
            var payload = new JObject
            {
                ["npc"] = JObject.Parse(npcJson),
                ["meta"] = JObject.Parse(metaJson),
                ["portrait"] = portraitPng == null ? null : Convert.ToBase64String(portraitPng),
                ["layers"] = new JObject((layers ?? new()).Select(l => new JProperty(l.Key, Convert.ToBase64String(l.Value)))),
                ["contentHash"] = ContentHash(npcJson, portraitPng, layers),
            };
            var png = PngBuilder.FromBgra32Pixels(art, ArtWidth, art.Length / 4 / ArtWidth, true);
            png.StoreText(Keyword, Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.ToString(Formatting.None))));
            return png.Save();
        }

        /// <summary>What a card file carries, or ok:false with a message.</summary>
        public static string ReadCard(byte[] fileBytes) => Read(fileBytes).ToString(Formatting.None);

        private static JObject Read(byte[] data)
        {
            var text = TextChunk(data);
            if (text == null) return new JObject { ["ok"] = false, ["message"] = "This picture carries no NPC card." };
            try
            {
                var card = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(text)));
                card["ok"] = true;
                return card;
            }
            catch (Exception e) { return new JObject { ["ok"] = false, ["message"] = "The card is damaged: " + e.Message }; }
        }

        /// <summary>The card's text chunk (an uncompressed iTXt, as BigGustave writes it), or null.</summary>
        private static string TextChunk(byte[] data)
        {
            if (data == null || data.Length < 8 || data[0] != 0x89 || data[1] != (byte)'P') return null;
            for (var i = 8; i + 8 <= data.Length;)
            {
                var length = (data[i] << 24) | (data[i + 1] << 16) | (data[i + 2] << 8) | data[i + 3];
                var type = Encoding.ASCII.GetString(data, i + 4, 4);
                if (length < 0 || i + 12 + length > data.Length) return null;
                if (type == "iTXt")
                {
                    // keyword, 0, compression flag, method, language tag, 0, translated keyword, 0, text
                    int start = i + 8, end = start + length, nul = Array.IndexOf(data, (byte)0, start, length);
                    if (nul > start && Encoding.ASCII.GetString(data, start, nul - start) == Keyword && nul + 3 < end && data[nul + 1] == 0)
                    {
                        var lang = Array.IndexOf(data, (byte)0, nul + 3, end - nul - 3);
                        var translated = lang < 0 ? -1 : Array.IndexOf(data, (byte)0, lang + 1, end - lang - 1);
                        if (translated >= 0) return Encoding.UTF8.GetString(data, translated + 1, end - translated - 1);
                    }
                }
                i += 12 + length;
            }
            return null;
        }

        /// <summary>Where the player drops card files to install them.</summary>
        public static string ImportFolder() => Path.Combine(PersonnelMod.Root, "CardImport");

        public static bool PendingRestart() => _pendingRestart;

        private static JObject Manifest() =>
            File.Exists(CardsManifest) ? JObject.Parse(File.ReadAllText(CardsManifest))
                : new JObject { ["name"] = "Cards", ["author"] = "Personnel", ["schemaVersion"] = 4, ["npcs"] = new JArray() };

        private static void Save(JObject manifest)
        {
            Directory.CreateDirectory(CardsPack);
            File.WriteAllText(CardsManifest, manifest.ToString());
            _pendingRestart = true;
        }

        private static JObject Installed(JObject manifest, string code) =>
            ((JArray)manifest["npcs"]).OfType<JObject>().FirstOrDefault(n => string.Equals((string)n["extensions"]?["card"]?["code"], code, StringComparison.OrdinalIgnoreCase));

        /// <summary>The installed cards.</summary>
        public static string List() => new JArray(((JArray)Manifest()["npcs"]).OfType<JObject>().Select(n => new JObject
        {
            ["code"] = (string)n["extensions"]?["card"]?["code"], ["id"] = (string)n["id"],
            ["name"] = (string)n["name"], ["target"] = (string)n["replaces"],
        })).ToString(Formatting.None);

        /// <summary>Installs a card file into the cards pack; a card of the same code is replaced.</summary>
        public static string ImportFile(string fullPath)
        {
            JObject card;
            try { card = Read(File.ReadAllBytes(fullPath)); }
            catch (Exception e) { return new JObject { ["ok"] = false, ["error"] = "read_failed", ["message"] = e.Message }.ToString(Formatting.None); }
            if ((bool?)card["ok"] != true) return new JObject { ["ok"] = false, ["error"] = "not_a_card", ["message"] = card["message"] }.ToString(Formatting.None);

            var code = (string)card["meta"]?["cardId"];
            if (string.IsNullOrEmpty(code) || !code.All(char.IsLetterOrDigit))
                return new JObject { ["ok"] = false, ["error"] = "not_a_card", ["message"] = "The card has no code." }.ToString(Formatting.None);
            var manifest = Manifest();
            var old = Installed(manifest, code);
            old?.Remove();
            var dir = Path.Combine(CardsPack, code);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(Path.Combine(dir, "layers"));

            var npc = (JObject)card["npc"];
            if (card["portrait"] is JValue { Type: JTokenType.String } portrait)
            {
                File.WriteAllBytes(Path.Combine(dir, "portrait.png"), Convert.FromBase64String((string)portrait));
                npc["portrait"] = code + "/portrait.png";
            }
            else npc.Remove("portrait");
            foreach (var layer in (card["layers"] as JObject ?? new JObject()).Properties())
                File.WriteAllBytes(Path.Combine(dir, "layers", Path.GetFileName(layer.Name)), Convert.FromBase64String((string)layer.Value));
            foreach (var list in new[] { "faceLayers", "bodyLayers" })
                foreach (var l in (npc["appearance"]?[list] as JArray ?? new JArray()).OfType<JObject>())
                    if ((string)l["file"] is { } file && file.StartsWith("layers/")) l["file"] = code + "/" + file;
            // The id is unique in the cards pack.
            var ids = ((JArray)manifest["npcs"]).Select(n => (string)n["id"]).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var id = (string)npc["id"] ?? "card";
            for (var k = 2; ids.Contains((string)npc["id"] ?? ""); k++) npc["id"] = id + "_" + k;
            if (npc["extensions"] is not JObject ext) npc["extensions"] = ext = new JObject();
            ext["card"] = new JObject { ["code"] = code, ["contentHash"] = (string)card["contentHash"] };
            ((JArray)manifest["npcs"]).Add(npc);
            Save(manifest);
            PersonnelMod.Log.Msg($"card {code} ('{npc["name"]}') installed{(old != null ? ", replacing the older one" : "")}.");
            return new JObject { ["ok"] = true, ["code"] = code, ["name"] = (string)npc["name"], ["replaced"] = old != null, ["pendingRestart"] = true }.ToString(Formatting.None);
        }

        public static bool Remove(string code)
        {
            var manifest = Manifest();
            var npc = Installed(manifest, code);
            if (npc == null) return false;
            npc.Remove();
            Save(manifest);
            var dir = Path.Combine(CardsPack, code);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            return true;
        }

        /// <summary>Lets an installed card stand in for a vanilla NPC (target null: for none).</summary>
        public static string SetReplacement(string code, string target)
        {
            var manifest = Manifest();
            var npc = Installed(manifest, code);
            if (npc == null) return new JObject { ["ok"] = false, ["error"] = "not_found" }.ToString(Formatting.None);
            if (target != null)
            {
                if (PersonnelMod.Blocked.TryGetValue(target, out var reason))
                    return new JObject { ["ok"] = false, ["error"] = "blocked", ["text"] = reason }.ToString(Formatting.None);
                npc["replaces"] = target;
            }
            else npc.Remove("replaces");
            Save(manifest);
            return new JObject { ["ok"] = true, ["code"] = code, ["target"] = target }.ToString(Formatting.None);
        }

        /// <summary>Takes the target away from every other pack that replaces it; answers what was taken.</summary>
        public static string ReleaseTarget(string target, string installName, string npcId)
        {
            var taken = new JArray();
            foreach (var (folder, manifest) in PersonnelMod.Packs().ToList())
            {
                if (string.Equals(folder, installName, StringComparison.OrdinalIgnoreCase)) continue;
                var claims = ((JArray)manifest["npcs"]).OfType<JObject>().Where(n => string.Equals((string)n["replaces"], target, StringComparison.OrdinalIgnoreCase)).ToList();
                if (claims.Count == 0) continue;
                foreach (var n in claims)
                {
                    n.Remove("replaces");
                    taken.Add(new JObject { ["pack"] = folder, ["npc"] = (string)n["id"], ["name"] = (string)n["name"], ["target"] = target, ["by"] = npcId });
                }
                File.WriteAllText(Path.Combine(PersonnelMod.PacksRoot, folder, "manifest.json"), manifest.ToString());
                _pendingRestart = true;
            }
            return taken.ToString(Formatting.None);
        }
    }
}
