using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Personify.Editor;
using Personify.Project;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace Personify.Host;

/// <summary>
/// The look drawer renders through the SAME seed/apply/render paths the NPC drawer uses
/// (Editor.Preview), with a look-shaped shell - the draft's npc block IS an npcs.json
/// record. The catalog answers one request with all pickers.
/// </summary>
internal static class LookBridge
{
    /// <summary>
    /// The shell carries only the pack's name and folder. The look has no NPC project of its own.
    /// </summary>
    private static NpcProject Shell(PackProject p)
        => new NpcProject { Name = p.Name, FolderName = p.Folder };

    /// <summary>Apply the draft's look to the preview character.</summary>
    internal static bool Apply(PackProject p, JObject npc)
    {
        // A missing id or name becomes null in the draft.
        var draft = new NpcDraft
        {
            Id = (string)npc["id"], Name = (string)npc["name"],
            Appearance = LookJson.ToDraft(npc),
        };
        return Preview.Apply(Shell(p), draft);
    }


    /// <summary>Re-paint the draft's overlays on the preview character through
    /// Preview.ReassertDistortion. A look with nothing to re-paint is a no-op.</summary>
    internal static void ReassertDistortion(JObject npc)
    {
        // Only an object under appearance.distortion triggers a re-paint; any other shape returns
        // silently.
        if (npc["appearance"]?["distortion"] is not JObject) return;
        Preview.ReassertDistortion(new NpcDraft { Appearance = LookJson.ToDraft(npc) });
    }

    /// <summary>Available paths per picker + the tattoo library + the eyeball material options +
    /// the template list.</summary>
    internal static JObject Catalog()
    {
        // Entries with no default tint get white, and entries with no group get "".
        JArray List(IEnumerable<PathOption> opts) => new JArray(opts.Select(o => new JObject
        {
            ["path"] = o.Path, ["name"] = o.Display, ["group"] = o.Group ?? "",
            ["tint"] = PathCatalog.DefaultTint(o.Path) ?? "#FFFFFF",
        }));
        // a group per tattoo: face when its path lies under /Face/, body otherwise
        var tattoos = new JArray(PathCatalog.Tattoos()
            .Select(o => new JObject
            {
                ["path"] = o.Path, ["name"] = o.Display, ["category"] = o.Group ?? "",
                ["group"] = (o.Path ?? "").IndexOf("/Face/", StringComparison.OrdinalIgnoreCase) >= 0 ? "face" : "body",
            }));
        // Inkorporated: the extracted tattoo library, addressed by its PNG file.
        foreach (var t in InkorporatedCatalog.All())
            tattoos.Add(new JObject
            {
                ["file"] = t.PngPath, ["name"] = t.Name,
                ["category"] = "Inkorporated: " + t.Pack,
                ["group"] = t.IsFace ? "face" : "body",
            });
        return new JObject
        {
            ["hair"] = List(PathCatalog.HairStyles()), ["tops"] = List(PathCatalog.Tops()),
            ["bottoms"] = List(PathCatalog.Bottoms()), ["shoes"] = List(PathCatalog.Shoes()),
            ["headwear"] = List(PathCatalog.Headwear()), ["eyewear"] = List(PathCatalog.Eyewear()),
            ["mouths"] = List(PathCatalog.Mouths()),
            ["facialHair"] = List(PathCatalog.FacialHairStyles()),
            ["facialDetails"] = List(PathCatalog.FacialDetails()),
            ["tattoos"] = tattoos,
            ["faceLayers"] = List(PathCatalog.FaceLayers()),
            ["bodyLayers"] = List(PathCatalog.BodyLayers()),
            ["accessories"] = List(PathCatalog.Accessories()),
            ["eyeballMaterials"] = new JArray("Default", "Reptile", "Zombie"),
            ["templates"] = new JArray(       // the menu character
                new JObject { ["id"] = "menu", ["name"] = "Menu character" }),
        };
    }

    /// <summary>The menu character: a draft seeded from the live main-menu character.</summary>
    internal static JObject MenuLook() => LookJson.FromDraft(Preview.SeedFromMenu());

    /// <summary>A template look: a pseudo-id the drawer asks for instead of a real npc
    /// id. Only the menu character today.</summary>
    internal static JObject Template(string id)
    {
        // The comparison is exact and case-sensitive; any other id yields null.
        if (id != "menu") return null;
        return MenuLook();
    }

    /// <summary>One ready-to-show random character: skin, hair, eyes, body shape, a mouth,
    /// sometimes stubble, clothes and shoes, sometimes headwear and eyewear; rarely
    /// hairless (~1/12).</summary>
    internal static JObject RandomLook()
    {
        // An empty or null list yields null, and ds() then adds no layer.
        string Pick(List<PathOption> l) => l is { Count: > 0 } ? l[Random.Range(0, l.Count)].Path : null;
        // The arrays must not be empty. Skins and Hairs are fixed and non-empty.
        string PickS(string[] l) => l[Random.Range(0, l.Length)];
        var d = Preview.SeedFromMenu();
        // Gender is drawn from one of two bands, [0, .25] or [.75, 1], with equal odds. Values in
        // between never occur.
        d.Gender = Random.value < .5f ? Random.Range(0f, .25f) : Random.Range(.75f, 1f);
        d.Height = Random.Range(.92f, 1.06f); d.Weight = Random.Range(.15f, .8f);
        d.SkinColor = PickS(Skins);
        d.LeftEyeLidColor = d.RightEyeLidColor = d.SkinColor;
        d.HairColor = PickS(Hairs);
        // An 8% chance gives no hair. An empty hair catalog also gives "" rather than null.
        d.HairPath = Random.value < .08f ? "" : Pick(PathCatalog.HairStyles()) ?? "";
        // The menu character's layers are cleared, so its clothes never carry into the random
        // look.
        d.FaceLayers.Clear(); d.BodyLayers.Clear(); d.Accessories.Clear();
        ds(d.FaceLayers, Pick(PathCatalog.Mouths()), "#000000");     // a hint of mouth
        // Gender below .5 means the lower band only. About 35% of those get a facial-hair layer
        // tinted like the hair, roughly 17.5% of all looks.
        if (d.Gender < .5f && Random.value < .35f)                    // stubble, not a beard
            ds(d.FaceLayers, Pick(PathCatalog.FacialHairStyles()), d.HairColor);
        ds(d.BodyLayers, Pick(PathCatalog.Tops()), RandomCloth());
        ds(d.BodyLayers, Pick(PathCatalog.Bottoms()), RandomCloth());
        ds(d.Accessories, Pick(PathCatalog.Shoes()), RandomCloth());
        if (Random.value < .25f) ds(d.Accessories, Pick(PathCatalog.Headwear()), RandomCloth());
        if (Random.value < .2f) ds(d.Accessories, Pick(PathCatalog.Eyewear()), "#202020");
        return LookJson.FromDraft(d);
    }

    private static readonly string[] Skins =
        { "#F2D6C2", "#E0B897", "#C89A74", "#A57650", "#8A5A3B", "#6B4630", "#4A3022" };
    private static readonly string[] Hairs =
        { "#101014", "#2E1E14", "#5A3A22", "#8C6239", "#C9A26B", "#E8D6A0", "#9A9A9A", "#B03A2E" };
    /// <summary>
    /// A null path adds nothing, so an empty catalog just leaves that slot out.
    /// </summary>
    internal static void ds(List<LayerDraft> to, string path, string tint)
    { if (path != null) to.Add(new LayerDraft { Path = path, Tint = tint }); }

    /// <summary>
    /// Saturation runs 0.1 to 0.6 and brightness 0.2 to 0.9, so the colour is never fully grey,
    /// pure black or full brightness.
    /// </summary>
    private static string RandomCloth()
        => Editor.Preview.HexOf(Color.HSVToRGB(
            Random.value, Random.Range(0.1f, 0.6f), Random.Range(0.2f, 0.9f)));

    /// <summary>Import a picture from an Inkorporated tattoo into the pack's own folder, as
    /// the relative sources/&lt;file&gt; path. An existing file of the same size is reused; a
    /// different one under the same name gets a numbered name. Fail-soft: null = nothing
    /// imported.</summary>
    internal static string ImportPicture(PackProject p, JObject a)
    {
        // A null request leaves both values null and is refused below as an unknown source.
        string from = (string)a?["from"], file = (string)a?["file"];
        string src = null;
        if (from == "inkorporated")
        {
            // Only a PNG the Inkorporated catalog knows is copied. Any other file value is
            // refused.
            src = InkorporatedCatalog.ByPng(file)?.PngPath;
            if (src == null)
            {
                Core.Log.Warning($"[look] picture refused: '{file}' is not an Inkorporated tattoo.");
                return null;
            }
        }
        else
        {
            Core.Log.Warning($"[look] picture refused: unknown source '{from}'.");
            return null;
        }
        if (!File.Exists(src))
        {
            Core.Log.Warning($"[look] picture '{src}' does not exist.");
            return null;
        }
        try
        {
            var dir = Path.Combine(p.Dir, "sources");
            Directory.CreateDirectory(dir);
            var name = Path.GetFileName(src);
            var dest = Path.Combine(dir, name);
            var length = new FileInfo(src).Length;
            int n = 1;
            // Only the size is compared. For example, if sources/rose.png exists with a different
            // size, rose_1.png is tried, then rose_2.png; a same-size file under any of these
            // names is reused.
            while (File.Exists(dest) && new FileInfo(dest).Length != length)
            {
                dest = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(name)}_{n}.png");
                n++;
            }
            // An existing file is never overwritten.
            if (!File.Exists(dest)) File.Copy(src, dest);
            // A forward-slash relative path is returned on every platform.
            var rel = "sources/" + Path.GetFileName(dest);
            Core.Log.Msg($"[look] picture {src} copied into '{p.Folder}' as {rel}.");
            return rel;
        }
        catch (Exception e)
        { Core.Log.Error($"[look] copying picture {src} into '{p.Folder}' failed: {e.Message}"); return null; }
    }

    /// <summary>Render a head close-up of the preview character into a PNG. Apply=true seeds
    /// the preview character from the look first; false renders whatever the character
    /// wears NOW. Own camera, placed in front of the head along the character's facing
    /// direction.</summary>
    internal static byte[] RenderHead(PackProject p, JObject npc, int size, string tag, bool apply = true)
    {
        var id = (string)npc["id"];
        if (apply && !Apply(p, npc)) { Core.Log.Warning($"[{tag}] '{id}': the preview character is not available."); return null; }
        var head = Preview.HeadTransform();
        if (head == null) { Core.Log.Warning($"[{tag}] '{id}': no head bone on the preview character."); return null; }
        GameObject go = null;
        RenderTexture rt = null;
        Texture2D tex = null;
        try
        {
            go = new GameObject("Personify_PortraitCam");
            var cam = go.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.11f, 0.12f, 0.16f, 1f);
            cam.fieldOfView = 22f;                 // slight telephoto
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 10f;
            // The aim point is 5 cm above the head bone.
            var target = head.position + Vector3.up * 0.05f;
            var facing = Preview.FacingDirection();
            // The camera sits 1.15 units out along the facing direction. With a 22° field of view
            // this frames the head.
            cam.transform.position = target + facing * 1.15f;
            cam.transform.LookAt(target);
            rt = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32);
            cam.targetTexture = rt;
            cam.Render();
            // ReadPixels reads from the active render texture, so the previous one is saved and
            // put back afterwards.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            // RGB24 has no alpha, so the PNG is opaque on the solid background.
            tex = new Texture2D(size, size, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, size, size), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            return ImageConversion.EncodeToPNG(tex);
        }
        catch (Exception e) { Core.Log.Error($"[{tag}] '{id}': rendering the head failed ({e.GetType().Name}: {e.Message})."); return null; }
        finally
        {
            // This runs on every path, including after the return, which is fine because the PNG
            // bytes are already encoded. Release frees the GPU buffer before the object is
            // destroyed.
            if (go != null) Object.Destroy(go);
            if (rt != null) { rt.Release(); Object.Destroy(rt); }
            if (tex != null) Object.Destroy(tex);
        }
    }

    /// <summary>The contact's phone picture: the head render saved into the pack as
    /// portraits/&lt;id&gt;.png; returns that relative path, or null.</summary>
    internal static string CapturePortrait(PackProject p, JObject npc)
    {
        var id = (string)npc["id"];
        // Rendering here would re-apply a look on the preview character that face rendering is
        // using.
        if (Faces.Busy) { Core.Log.Warning($"[portrait] '{id}': refused while faces are rendering on the preview character."); return null; }
        var bytes = RenderHead(p, npc, 256, "portrait");
        if (bytes == null) return null;
        try
        {
            var rel = $"portraits/{id}.png";
            var abs = Path.Combine(p.Dir, "portraits", $"{id}.png");
            Directory.CreateDirectory(Path.GetDirectoryName(abs));
            // An earlier portrait for the same id is overwritten.
            File.WriteAllBytes(abs, bytes);
            Core.Log.Msg($"[portrait] '{id}': contact picture written to {abs} ({bytes.Length} bytes).");
            return rel;
        }
        catch (Exception e) { Core.Log.Error($"[portrait] '{id}': writing the contact picture failed ({e.GetType().Name}: {e.Message})."); return null; }
    }
}
