using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine;

namespace Personify.Editor.World;

public sealed class Place
{
    // The game's own name for the place, as captured.
    [JsonProperty("name")] public string Name { get; set; } = "";

    /// <summary>
    /// Display only. JSON keeps the raw Name, so lookups by name stay stable.
    /// </summary>
    [JsonIgnore] public string Label => Pretty(Name);

    // A readable form of a captured name. It drops a trailing "(2)" copy
    // number, turns underscores into spaces and splits CamelCase words.
    public static string Pretty(string name)
    {
        if (string.IsNullOrEmpty(name)) return name;
        // "GasStation (2)" becomes "GasStation", which the loop below turns into "Gas station".
        var s = Regex.Replace(name, @"\s*\(\d+\)$", "").Replace('_', ' ').Trim();
        // A name that already has spaces, including one that came from underscores, is left as it
        // is.
        if (s.IndexOf(' ') >= 0) return s;
        var sb = new StringBuilder(s.Length + 8);
        for (int i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            // A break is inserted only between a lowercase and an uppercase letter, so runs of
            // capitals such as "ATM" stay joined.
            if (i > 0 && char.IsUpper(ch) && char.IsLower(s[i - 1])) { sb.Append(' '); ch = char.ToLowerInvariant(ch); }
            sb.Append(ch);
        }
        return sb.ToString();
    }

    [JsonProperty("kind")] public string Kind { get; set; } = "";
    /// <summary>
    /// Set only for seat sets, and left out of the JSON when null.
    /// </summary>
    [JsonProperty("path", NullValueHandling = NullValueHandling.Ignore)] public string Path { get; set; }
    [JsonProperty("x")] public float X { get; set; }
    [JsonProperty("y")] public float Y { get; set; }
    [JsonProperty("z")] public float Z { get; set; }
    [JsonIgnore] public Vector3 Position => new(X, Y, Z);
}

// One pickable vehicle type: the game's vehicle code and the label the
// editor's list shows.
public sealed class VehicleType
{
    [JsonProperty("code")] public string Code { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "";
    /// <summary>
    /// Marks police vehicles whose name does not say so. Code "police_car" with name "Cruiser"
    /// gives "Cruiser (police)".
    /// </summary>
    [JsonIgnore] public string Label => Code.IndexOf("police", System.StringComparison.OrdinalIgnoreCase) >= 0 && Name.IndexOf("police", System.StringComparison.OrdinalIgnoreCase) < 0 ? Name + " (police)" : Name;
}

// One NPC from the game's registry. Id is the NPC's own id; Name is the
// label the editor's list shows.
public sealed class NpcEntry
{
    [JsonProperty("id")] public string Id { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "";
    // The NPC's region, stored as the name of the game's enum value.
    [JsonProperty("region", NullValueHandling = NullValueHandling.Ignore)] public string Region { get; set; }
}
