using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Personify.Project;

namespace Personify.Host;

/// <summary>
/// The face wall: every NPC's head rendered on the preview character, one NPC a frame, each
/// published as a picture for the page.
/// </summary>
internal static class Faces
{
    private const int Size = 128;

    private static PackProject _project;
    private static readonly Queue<string> _pending = new();
    private static readonly List<JObject> _wall = new();

    /// <summary>True while faces are rendered on the preview character.</summary>
    internal static bool Busy => _project != null;
    internal static bool Rendering => Busy;

    internal static JToken Capture(PackProject p)
    {
        if (Busy) return Calls.Fail("faces_busy");
        _wall.Clear();
        _pending.Clear();
        foreach (JObject n in p.Npcs.OfType<JObject>())
            if (!string.IsNullOrWhiteSpace((string)n["id"])) _pending.Enqueue((string)n["id"]);
        _project = p;
        Core.Log.Msg($"[faces] rendering {_pending.Count} face(s) of '{p.Folder}'.");
        return new JObject { ["ok"] = true, ["pending"] = _pending.Count };
    }

    /// <summary>The rendered faces so far, and whether more are coming.</summary>
    internal static JToken Wall() => new JObject { ["ok"] = true, ["rendering"] = Busy, ["faces"] = new JArray(_wall) };

    /// <summary>One frame: the next NPC's head.</summary>
    internal static void Step()
    {
        if (!Busy) return;
        if (_pending.Count == 0)
        {
            _project = null;
            Core.Log.Msg($"[faces] {_wall.Count} face(s) rendered.");
            EditorHost.ReapplyPreview();
            return;
        }
        string id = _pending.Dequeue();
        JObject npc = _project.FindNpc(id);
        byte[] png = npc == null ? null : LookBridge.RenderHead(_project, npc, Size, "faces");
        if (png == null) return;
        string image = "face-" + id;
        EditorHost.PublishImage(image, png);
        _wall.Add(new JObject { ["id"] = id, ["name"] = (string)npc["name"] ?? id, ["image"] = "s1://" + image });
    }
}
