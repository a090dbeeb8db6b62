using System.Text;
using Newtonsoft.Json;

namespace Personify.Editor;

public static class Ids
{
    /// Lower-cases the name and turns every run of other characters than letters and
    /// digits into one underscore, trimmed at both ends.
    public static string Normalize(string s)
    {
        // Null, empty and whitespace-only names all give "".
        if (string.IsNullOrWhiteSpace(s))
        {
            return "";
        }
        var sb = new StringBuilder(s.Length);
        bool sep = false;
        foreach (char c in s.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c)) { sb.Append(c); sep = false; }
            else if (!sep) { sb.Append('_'); sep = true; }
        }
        // For example "  My Pack!! v2 " becomes "my_pack_v2". Underscores count as separators too,
        // so "__a__" becomes "a", while non-ASCII letters are kept.
        return sb.ToString().Trim('_');
    }

    /// The derived id of a pack named `pack` + an asset name: bare name when there
    /// is no pack, bare pack when there is no name.
    public static string Make(string pack, string name)
    {
        // For example ("Cool Pack", "Red Jacket") gives "cool_pack_red_jacket". Because separators
        // collapse, ("a b", "c") and ("a", "b c") give the same id "a_b_c".
        string p = Normalize(pack), n = Normalize(name);
        if (string.IsNullOrEmpty(p)) return n;
        if (string.IsNullOrEmpty(n)) return p;
        return p + "_" + n;
    }
}

public sealed class InkTattoo
{
    public string Name;
    public string PngPath;
    public bool IsFace;
    public string Pack;
}

/// <summary>
/// The JSON names are the page's field names. Newtonsoft keeps the initial values for fields the
/// page leaves out, so a missing tint stays "#FFFFFF".
/// </summary>
public sealed class LayerDraft
{
    [JsonProperty("path")] public string Path { get; set; } = "";
    [JsonProperty("source")] public string Source { get; set; } = "";
    [JsonProperty("tint")] public string Tint { get; set; } = "#FFFFFF";
    [JsonProperty("visible")] public bool Visible { get; set; } = true;
}

/// <summary>
/// When the page omits them, the scales stay 1 and Hide stays false.
/// </summary>
public sealed class BoneDistortionDraft
{
    [JsonProperty("hide")] public bool Hide { get; set; }
    [JsonProperty("scaleX")] public float ScaleX { get; set; } = 1;
    [JsonProperty("scaleY")] public float ScaleY { get; set; } = 1;
    [JsonProperty("scaleZ")] public float ScaleZ { get; set; } = 1;
}

public sealed class BehaviorDraft
{
    [JsonProperty("enabled")] public bool Enabled { get; set; }
    [JsonProperty("aggression")] public float Aggression { get; set; }
    [JsonProperty("maxHealth")] public float MaxHealth { get; set; } = 100;
    [JsonProperty("scale")] public float Scale { get; set; } = 1;
    [JsonProperty("conversation")] public string Conversation { get; set; } = "none";
}

/// The Backrooms section of an NPC: whether monsters hunt it, what archetype/tier they
/// assign it, and where.
public sealed class BackroomsDraft
{
    [JsonProperty("enabled")] public bool Enabled { get; set; }
    [JsonProperty("archetype")] public string Archetype { get; set; } = "faceling";
    /// <summary>
    /// An omitted tier range defaults to 1 through 5.
    /// </summary>
    [JsonProperty("tierMin")] public int TierMin { get; set; } = 1;
    [JsonProperty("tierMax")] public int TierMax { get; set; } = 5;
    [JsonProperty("biomes")] public string Biomes { get; set; } = "";
    [JsonProperty("weight")] public float Weight { get; set; } = 10;
    [JsonProperty("maxAlive")] public int MaxAlive { get; set; } = 1;
    [JsonProperty("ambient")] public bool Ambient { get; set; } = true;
    [JsonProperty("hostile")] public bool Hostile { get; set; }
    [JsonProperty("spawnCooldown")] public float SpawnCooldown { get; set; }
}
public readonly struct PathOption(string group, string display, string path)
{
    public readonly string Group = group, Display = display, Path = path;
}
