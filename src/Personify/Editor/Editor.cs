using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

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

/// <summary>
/// A format-1 project as project.json held it; read only to migrate it, and as the shell that
/// hands the preview a project's name and folder.
/// </summary>
public sealed class NpcProject
{
    public string Name { get; set; }
    public string Author { get; set; }
    public string PackId { get; set; }
    public string ModVersion { get; set; }
    public string Description { get; set; }
    public string WebsiteUrl { get; set; }
    public string License { get; set; }
    public string IconSource { get; set; }
    public bool? AutoRegister { get; set; }
    public List<NpcDraft> Npcs { get; set; } = new();
    /// Runtime only: the project's folder under the projects root.
    [JsonIgnore] public string FolderName { get; set; }
}

/// <summary>One NPC of a format-1 project. The sections the editor never drew stay raw JSON.</summary>
public sealed class NpcDraft
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string SaveId { get; set; }
    public AppearanceDraft Appearance { get; set; } = new();
    public BehaviorDraft Behavior { get; set; }
    public BackroomsDraft Backrooms { get; set; }
    public JToken Spawn { get; set; }
    public JToken Contact { get; set; }
    public JToken Relationships { get; set; }
    public JToken Customer { get; set; }
    public JToken Dealer { get; set; }
    public JToken Inventory { get; set; }
    public JToken Schedule { get; set; }
}

/// <summary>
/// A look as the preview character wears it. The initial values are the look of a key the file
/// leaves out.
/// </summary>
public sealed class AppearanceDraft
{
    public float Gender { get; set; }
    public float Height { get; set; } = 1f;
    public float Weight { get; set; } = 0.5f;
    public string SkinColor { get; set; } = "#F2D6C2";
    public string HairPath { get; set; } = "";
    public string HairColor { get; set; } = "#3B2A1E";
    public float EyebrowScale { get; set; } = 1f;
    public float EyebrowThickness { get; set; } = 1f;
    public float EyebrowRestingHeight { get; set; }
    public float EyebrowRestingAngle { get; set; }
    public string LeftEyeLidColor { get; set; } = "#F2D6C2";
    public string RightEyeLidColor { get; set; } = "#F2D6C2";
    public float LeftEyeTop { get; set; } = 0.5f;
    public float LeftEyeBottom { get; set; } = 0.5f;
    public float RightEyeTop { get; set; } = 0.5f;
    public float RightEyeBottom { get; set; } = 0.5f;
    public string EyeballMaterial { get; set; } = "Default";
    public string EyeBallTint { get; set; } = "#FFFFFF";
    public float PupilDilation { get; set; } = 1f;
    /// A missing flag means the eyelids take the skin colour.
    public bool EyelidFollowsSkin { get; set; } = true;
    public List<LayerDraft> FaceLayers { get; set; } = new();
    public List<LayerDraft> BodyLayers { get; set; } = new();
    public List<LayerDraft> Accessories { get; set; } = new();
    public Dictionary<string, BoneDistortionDraft> Distortion { get; set; } = new();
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
