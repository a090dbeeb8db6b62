/*
 * Scans the Inkorporated tattoo folder on disk and turns each PNG into an InkTattoo, so callers
 * can list every tattoo or find the one behind a stored PNG path. Nothing is cached: every All
 * call, and so every ByPng lookup, walks the directories again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader.Utils;
using Personify.Editor.World;

namespace Personify.Editor;

/// <summary>
/// The Inkorporated mod's tattoo library: PNGs under &lt;UserData&gt;/Inkorporated/&lt;pack&gt;/face|body/,
/// addressed by their PNG file.
/// </summary>
public static class InkorporatedCatalog
{
    private static string Root => Path.Combine(MelonEnvironment.UserDataDirectory, "Inkorporated");

    public static IEnumerable<InkTattoo> All()
    {
        // A missing Inkorporated folder gives an empty list, not an error.
        if (!Directory.Exists(Root)) return Enumerable.Empty<InkTattoo>();
        var list = new List<InkTattoo>();
        // The order is stable: packs, then face before body, then files, each sorted
        // case-insensitively.
        foreach (string pack in Directory.GetDirectories(Root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            foreach (string side in new[] { "face", "body" })
            {
                string dir = Path.Combine(pack, side);
                if (!Directory.Exists(dir)) continue;
                foreach (string png in Directory.GetFiles(dir, "*.png").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    list.Add(new InkTattoo
                    {
                        Name = Place.Pretty(Path.GetFileNameWithoutExtension(png)),
                        PngPath = png,
                        IsFace = side == "face",
                        Pack = Path.GetFileName(pack),
                    });
            }
        return list;
    }

    /// <summary>The catalogued tattoo of that PNG file, or null.</summary>
    public static InkTattoo ByPng(string file) =>
        string.IsNullOrEmpty(file) ? null : All().FirstOrDefault(t => string.Equals(t.PngPath, file, StringComparison.OrdinalIgnoreCase));
}
