using System;
using System.Collections.Generic;
using System.Linq;
using Personify.Editor.World;
using UnityEngine;

namespace Personify.Editor;

/// <summary>
/// The game's avatar assets per picker slot, read from the game's Resources: each asset's path is
/// its Resources folder plus its name.
/// </summary>
public static class PathCatalog
{
    private const string FaceTattoos = "Avatar/Layers/Tattoos/Face", BodyTattoos = "Avatar/Layers/Tattoos/Body";

    private static readonly Dictionary<string, List<PathOption>> _slots = new();

    /// <summary>The slot's options, read once; an empty folder is read again next time.</summary>
    private static List<PathOption> Slot(string folder, string group)
    {
        if (_slots.TryGetValue(folder, out var list) && list.Count > 0) return list;
        list = Resources.LoadAll<UnityEngine.Object>(folder)
            .Where(o => o != null && !string.IsNullOrEmpty(o.name))
            .Select(o => new PathOption(group, Place.Pretty(o.name), folder + "/" + o.name))
            .OrderBy(o => o.Display, StringComparer.OrdinalIgnoreCase).ToList();
        return _slots[folder] = list;
    }

    public static List<PathOption> HairStyles() => Slot("Avatar/Hair", "Hair");
    public static List<PathOption> Tops() => Slot("Avatar/Layers/Top", "Tops");
    public static List<PathOption> Bottoms() => Slot("Avatar/Layers/Bottom", "Bottoms");
    public static List<PathOption> Shoes() => Slot("Avatar/Accessories/Feet", "Shoes");
    public static List<PathOption> Headwear() => Slot("Avatar/Accessories/Head", "Headwear");
    public static List<PathOption> Eyewear() => Slot("Avatar/Accessories/Eyes", "Eyewear");
    public static List<PathOption> Mouths() => Slot("Avatar/Layers/Face/Mouth", "Mouths");
    public static List<PathOption> FacialHairStyles() => Slot("Avatar/Layers/Face/FacialHair", "Facial hair");
    public static List<PathOption> FacialDetails() => Slot("Avatar/Layers/Face/Details", "Facial details");
    public static IEnumerable<PathOption> Tattoos() => Slot(FaceTattoos, "Face tattoos").Concat(Slot(BodyTattoos, "Body tattoos"));

    public static IEnumerable<PathOption> FaceLayers() => Mouths().Concat(FacialHairStyles()).Concat(FacialDetails()).Concat(Slot(FaceTattoos, "Face tattoos"));
    public static IEnumerable<PathOption> BodyLayers() => Tops().Concat(Bottoms()).Concat(Slot(BodyTattoos, "Body tattoos"));
    public static IEnumerable<PathOption> Accessories() => Shoes().Concat(Headwear()).Concat(Eyewear());

    private static IEnumerable<PathOption> All() => HairStyles().Concat(FaceLayers()).Concat(BodyLayers()).Concat(Accessories());

    /// <summary>A game path as the catalog writes it (its slashes and case); an unknown path stays as it is.</summary>
    public static string PathOf(string path)
    {
        string p = path.Replace('\\', '/').Trim().Trim('/');
        foreach (PathOption o in All())
            if (string.Equals(o.Path, p, StringComparison.OrdinalIgnoreCase)) return o.Path;
        return p;
    }

    /// <summary>The average colour of the asset's own bitmap, or null when it has none.</summary>
    public static string DefaultTint(string path)
    {
        var tex = string.IsNullOrEmpty(path) ? null : Resources.Load<Texture2D>(path);
        if (tex == null) return null;
        Color32[] px = tex.GetPixels32();
        long r = 0, g = 0, b = 0, n = 0;
        foreach (Color32 c in px)
        {
            if (c.a < 128) continue;
            r += c.r; g += c.g; b += c.b; n++;
        }
        return n == 0 ? null : Preview.HexOf(new Color(r / (255f * n), g / (255f * n), b / (255f * n)));
    }
}
