using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Newtonsoft.Json.Linq;
using Personify.Editor;
using Personify.Project;
using UnityEngine;

namespace Personify.Host
{
    /// <summary>
    /// Bridge calls of the look editor: catalog, templates, picture import, portrait export and the
    /// preview plumbing.
    /// </summary>
    internal static class LookBridge
    {
        /// <summary>The editor's project shell for a pack project.</summary>
        private static NpcProject Shell(PackProject p) => new NpcProject { Name = p.Name, FolderName = p.Folder };

        /// <summary>Dress the preview character in an NPC's look.</summary>
        internal static bool Apply(PackProject p, JObject npc)
        {
            // Id and name come straight from the NPC object; a missing key yields null rather than
            // an exception.
            var draft = new NpcDraft
            {
                Id = (string)npc["id"],
                Name = (string)npc["name"],
                Appearance = LookJson.ToDraft(npc),
            };
            return Preview.Apply(Shell(p), draft);
        }

        /// <summary>Keep the preview's CURRENT distortion on, without touching its look.</summary>
        internal static void ReassertDistortion(JObject npc)
        {
            // appearance.distortion null means "keep the look", so the preview's current field stays.
            if (npc["appearance"]?["distortion"] is not JObject)
                return;
            // The draft carries only the appearance, so only the distortion part matters to the
            // preview here.
            Preview.ReassertDistortion(new NpcDraft { Appearance = LookJson.ToDraft(npc) });
        }

        /// <summary>The look catalog: every pickable path per slot, the tattoo browser and the templates.</summary>
        internal static JObject Catalog()
        {
            // List(IEnumerable) covers both the catalog's List<PathOption> and PathCatalog.Tattoos()'s IEnumerable.
            JArray List(System.Collections.Generic.IEnumerable<PathOption> opts) =>
                new(opts.Select(o => (JToken)new JObject
                {
                    // One row per option; group and tint are never null, so the editor can read
                    // them without checks.
                    ["path"] = o.Path,
                    ["name"] = o.Display,
                    ["group"] = o.Group ?? "",
                    // The bitmap's own colour, so the editor swatches a free bitmap without
                    // loading catalog textures itself; #FFFFFF when there is none.
                    ["tint"] = PathCatalog.DefaultTint(o.Path) ?? "#FFFFFF",
                }));
            // Stock tattoos carry "path", Inkorporated ones below carry "file" instead, which
            // tells the editor which source a pick belongs to.
            var tattoos = new JArray(PathCatalog.Tattoos().Select(o => (JToken)new JObject
            {
                ["path"] = o.Path, ["name"] = o.Display, ["category"] = o.Group ?? "",
                // The catalog owns the face/body split: anything under /Face/ is facial art.
                ["group"] = (o.Path ?? "").IndexOf("/Face/", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "face" : "body",
            }));
            // The second inking source - catalogued Inkorporated tattoo art.
            foreach (var t in InkorporatedCatalog.All())
                tattoos.Add(new JObject
                {
                    ["file"] = t.PngPath,
                    ["name"] = t.Name,
                    ["category"] = "Inkorporated: " + t.Pack,
                    // across the SAME two rows as the stock ones
                    ["group"] = t.IsFace ? "face" : "body",
                });
            // The key names here are what the editor reads; renaming one empties that slot in the
            // editor.
            return new JObject
            {
                ["hair"] = List(PathCatalog.HairStyles()),
                ["tops"] = List(PathCatalog.Tops()),
                ["bottoms"] = List(PathCatalog.Bottoms()),
                ["shoes"] = List(PathCatalog.Shoes()),
                ["headwear"] = List(PathCatalog.Headwear()),
                ["eyewear"] = List(PathCatalog.Eyewear()),
                ["mouths"] = List(PathCatalog.Mouths()),
                ["facialHair"] = List(PathCatalog.FacialHairStyles()),
                ["facialDetails"] = List(PathCatalog.FacialDetails()),
                ["tattoos"] = tattoos,
                ["faceLayers"] = List(PathCatalog.FaceLayers()),
                ["bodyLayers"] = List(PathCatalog.BodyLayers()),
                ["accessories"] = List(PathCatalog.Accessories()),
                ["eyeballMaterials"] = new JArray("Default", "Reptile", "Zombie"),
                ["templates"] = new JArray((object)new JObject
                {
                    // "menu" is the only template id that Template answers; adding a template
                    // needs both places changed.
                    ["id"] = "menu",
                    ["name"] = "Menu character",
                }),
            };
        }

        /// <summary>The menu character's look, as a template.</summary>
        internal static JObject MenuLook() => LookJson.FromDraft(Preview.SeedFromMenu(), null);

        /// <summary>A template's look by id; null for an unknown id.</summary>
        internal static JObject Template(string id)
        {
            // Unknown ids, including null, return null instead of throwing.
            if (id != "menu")
                return null;
            return MenuLook();
        }

        /// <summary>A plausible random look, for the RANDOM button: the preview keeps it so
        /// the author immediately sees what a layer combination looks like, and can keep
        /// rolling until one is worth saving. Never throws - every list may be empty.</summary>
        internal static JObject RandomLook()
        {
            // An empty or null list yields null, which AddLayer then skips, so a slot can simply
            // come out bare.
            string Pick(List<PathOption> l) => l == null || l.Count == 0
                ? null : l[UnityEngine.Random.Range(0, l.Count)].Path;
            // Skins and Hairs are fixed and non-empty, so PickS needs no empty check.
            string PickS(string[] l) => l[UnityEngine.Random.Range(0, l.Length)];
            // Seeding from the menu character keeps every field this method does not set, such as
            // eyes and distortion.
            var d = Preview.SeedFromMenu();
            // Gender leans both ways deliberately, and the middling values get skipped: the slider
            // wants the body type to read clearly, not to blend.
            d.Gender = UnityEngine.Random.value < 0.5f ? UnityEngine.Random.Range(0f, 0.25f)
                    : UnityEngine.Random.Range(0.75f, 1.0f);
            // Height stays close to 1 (0.92 to 1.06), so rolled characters never look out of
            // scale.
            d.Height = UnityEngine.Random.Range(0.92f, 1.06f);
            d.Weight = UnityEngine.Random.Range(0.15f, 0.8f);
            d.SkinColor = PickS(Skins);
            // Eyelids follow the skin so closed eyes do not show a different colour.
            d.LeftEyeLidColor = d.RightEyeLidColor = d.SkinColor;
            d.HairColor = PickS(Hairs);
            // Now and then bald.
            d.HairPath = UnityEngine.Random.value < 0.08f ? "" : Pick(PathCatalog.HairStyles()) ?? "";
            // Clearing first makes sure the menu character's layers never mix into the rolled set.
            d.FaceLayers.Clear();
            d.BodyLayers.Clear();
            d.Accessories.Clear();
            AddLayer(d.FaceLayers, Pick(PathCatalog.Mouths()), "#000000");
            // Facial hair only goes on the male-leaning half (gender below 0.5), with a 35%
            // chance.
            if (d.Gender < 0.5f && UnityEngine.Random.value < 0.35f)
                AddLayer(d.FaceLayers, Pick(PathCatalog.FacialHairStyles()), d.HairColor);
            AddLayer(d.BodyLayers, Pick(PathCatalog.Tops()), RandomCloth());
            AddLayer(d.BodyLayers, Pick(PathCatalog.Bottoms()), RandomCloth());
            // Shoes, headwear and eyewear go in Accessories, not BodyLayers.
            AddLayer(d.Accessories, Pick(PathCatalog.Shoes()), RandomCloth());
            if (UnityEngine.Random.value < 0.25f)
                AddLayer(d.Accessories, Pick(PathCatalog.Headwear()), RandomCloth());
            if (UnityEngine.Random.value < 0.2f)
                AddLayer(d.Accessories, Pick(PathCatalog.Eyewear()), "#202020");
            return LookJson.FromDraft(d, null);
        }

        /// <summary>
        /// Bring a picture into the project: the request names a source it KNOWS (never a path -
        /// the editor must not be able to smuggle an arbitrary file into a pack folder). Copies
        /// next to the project's manifest, creating nothing for anything already there;
        /// returns the manifest-relative path, or null when the source is unknown or the copy
        /// fails.
        /// </summary>
        internal static string ImportPicture(PackProject p, JObject a)
        {
            // A null request gives null for both fields and ends in the unknown-source refusal.
            var from = (string)a?["from"];
            var file = (string)a?["file"];
            string path = null;
            if (from == "inkorporated")
            {
                // The second inking source - a catalogued Inkorporated tattoo PNG.
                path = InkorporatedCatalog.ByPng(file)?.PngPath;
                // The file name only serves as a catalog lookup; the path that gets copied always
                // comes from the catalog.
                if (path == null)
                {
                    Core.Log.Warning("[look] picture refused: '" + file + "' is not an Inkorporated tattoo.");
                    return null;
                }
            }
            else
            {
                Core.Log.Warning("[look] picture refused: unknown source '" + from + "'.");
                return null;
            }
            // A catalogued entry can still point to a file that is no longer on disk.
            if (!File.Exists(path))
            {
                Core.Log.Warning("[look] picture '" + path + "' does not exist.");
                return null;
            }
            try
            {
                var sources = Path.Combine(p.Dir, "sources");
                Directory.CreateDirectory(sources);
                var name = Path.GetFileName(path);
                var dest = Path.Combine(sources, name);
                // Same source name with a different size gets both kept.
                var size = new FileInfo(path).Length;
                // The loop stops at the first free name or at a same-size file. For example,
                // logo.png, with logo.png already there at another size, tries logo_1.png, then
                // logo_2.png and so on. An equal size counts as the same picture and is reused,
                // not copied again.
                for (var i = 1; File.Exists(dest) && new FileInfo(dest).Length != size; i++)
                    dest = Path.Combine(sources,
                        $"{Path.GetFileNameWithoutExtension(name)}_{i}.png");
                if (!File.Exists(dest))
                    File.Copy(path, dest);
                // Forward slashes on purpose: the path is manifest-relative, independent of the OS
                // separator.
                var rel = "sources/" + Path.GetFileName(dest);
                Core.Log.Msg($"[look] picture {path} copied into '{p.Folder}' as {rel}.");
                return rel;
            }
            catch (Exception e)
            {
                Core.Log.Error($"[look] copying picture {path} into '{p.Folder}' failed: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Fixed palettes keep random skin and hair plausible, where free HSV would produce green
        /// skin.
        /// </summary>
        private static readonly string[] Skins = { "#F2D6C2", "#E0B897", "#C89A74", "#A57650", "#8A5A3B", "#6B4630", "#4A3022" };
        private static readonly string[] Hairs = { "#101014", "#2E1E14", "#5A3A22", "#8C6239", "#C9A26B", "#E8D6A0", "#9A9A9A", "#B03A2E" };

        /// <summary>
        /// Saturation is held to 0.1 to 0.6 and value to 0.2 to 0.9, so clothes are never pure
        /// white, pitch black or neon.
        /// </summary>
        private static string RandomCloth()
            => Preview.HexOf(UnityEngine.Color.HSVToRGB(UnityEngine.Random.value,
                UnityEngine.Random.Range(0.1f, 0.6f), UnityEngine.Random.Range(0.2f, 0.9f)));

        /// <summary>Appends a layer unless the pick came up empty.</summary>
        internal static void AddLayer(List<LayerDraft> to, string path, string tint)
        {
            if (path != null)
                to.Add(new LayerDraft { Path = path, Tint = tint });
        }

        /// <summary>
        /// Render this NPC's preview head to <c>portraits/&lt;id&gt;.png</c> in their project.
        /// Returns the project-relative path, or null when rendering or writing fails.
        /// </summary>
        internal static string CapturePortrait(PackProject p, JObject npc)
        {
            var id = (string)npc["id"];
            // Face rendering uses the same preview character, so a portrait taken now would catch
            // a half-drawn face.
            if (Faces.Busy)
            {
                Core.Log.Warning("[portrait] '" + id + "': refused while faces are rendering on the preview character.");
                return null;
            }
            // 256 pixels square is the contact picture size; RenderHead has already logged any
            // failure.
            var png = RenderHead(p, npc, 256, "portrait");
            if (png == null)
                return null;
            try
            {
                // The id is used as the file name as it stands, and an existing portrait is
                // overwritten.
                var rel = "portraits/" + id + ".png";
                var dest = Path.Combine(p.Dir, "portraits", id + ".png");
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.WriteAllBytes(dest, png);
                Core.Log.Msg($"[portrait] '{id}': contact picture written to {dest} ({png.Length} bytes).");
                return rel;
            }
            catch (Exception ex)
            {
                Core.Log.Error($"[portrait] '{id}': writing the contact picture failed ({ex.GetType().Name}: {ex.Message}).");
                return null;
            }
        }

        /// <summary>Render the NPC's head as a square PNG.</summary>
        internal static byte[] RenderHead(PackProject p, JObject npc, int size, string tag,
            bool apply = true)
        {
            var id = (string)npc["id"];
            // With apply false the caller has already dressed the preview and it is rendered as it
            // is.
            if (apply && !Apply(p, npc))
            {
                Core.Log.Warning($"[{tag}] '{id}': the preview character is not available.");
                return null;
            }
            var head = Preview.HeadTransform();
            if (head == null)
            {
                Core.Log.Warning($"[{tag}] '{id}': no head bone on the preview character.");
                return null;
            }
            GameObject camGo = null;
            RenderTexture rt = null;
            Texture2D tex = null;
            try
            {
                camGo = new GameObject("Personify_PortraitCam");
                var cam = camGo.AddComponent<Camera>();
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new UnityEngine.Color(0.11f, 0.12f, 0.16f, 1f);
                cam.fieldOfView = 22f;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = 10f;
                // A touch above the head bone, 1.15 m out along the preview's facing.
                var target = head.position + Vector3.up * 0.05f;
                var facing = Preview.FacingDirection();
                cam.transform.position = target + facing * 1.15f;
                cam.transform.LookAt(target);
                rt = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                cam.Render();
                // The active render texture is global state; it is restored so other rendering is
                // not left reading the portrait target.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                // RGB24 drops alpha; the solid background colour fills the square anyway.
                tex = new Texture2D(size, size, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                var png = ImageConversion.EncodeToPNG(tex);
                // The PNG comes back as an Il2Cpp array and is copied into a managed byte array
                // for the caller.
                return (byte[])(Il2CppArrayBase<byte>)png;
            }
            catch (System.Exception e)
            {
                Core.Log.Error($"[{tag}] '{id}': rendering the head failed ({e.GetType().Name}: {e.Message}).");
                return null;
            }
            finally
            {
                // Runs on every path, including the early returns inside try, so no camera or
                // texture outlives one render.
                if (camGo != null)
                    UnityEngine.Object.Destroy(camGo);
                if (rt != null)
                {
                    rt.Release();
                    UnityEngine.Object.Destroy(rt);
                }
                if (tex != null)
                    UnityEngine.Object.Destroy(tex);
            }
        }
    }
}
