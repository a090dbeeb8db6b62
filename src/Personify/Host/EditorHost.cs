using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Personify.Editor;
using Personify.Editor.World;
using Personify.Project;
using Sideload.Api;
using WelteNia.Localization;

namespace Personify.Host;

/// <summary>
/// The host of the editor: the editor page on a Sideload surface, the open project's session, and
/// the preview character the page shows beside it.
/// </summary>
internal static class EditorHost
{
    private const string SurfaceId = "personify-editor";
    private const string Bundle = "Personify.Assets.editor";

    private static SurfaceHandle _surface;
    private static Action _returnToHub;
    private static bool _exitRequested;
    /// <summary>The NPC the preview character wears, or null.</summary>
    private static string _shown;

    /// <summary>The open project's session; null while no project is open.</summary>
    internal static EditSession Session { get; private set; }
    internal static PackProject Project => Session?.Project;
    internal static bool Expert { get; set; }

    /// <summary>Real-time seconds, whatever the game's time scale.</summary>
    internal static double Now => UnityEngine.Time.realtimeSinceStartup;

    /// <summary>The German editor strings registered by Localization, one property per key.</summary>
    internal static JObject Strings()
    {
        var o = new JObject();
        foreach (string k in Localization.Keys) o[k] = L10n.T(k);
        return o;
    }

    internal static void OpenProject(PackProject p)
    {
        Session = new EditSession(p);
        _shown = null;
        Core.Log.Msg($"[editor] project '{p.Folder}' opened.");
    }

    /// <summary>Saves pending edits and closes the project; nothing happens when none is open.</summary>
    internal static void CloseProject()
    {
        if (Session == null) return;
        Session.Flush();
        Core.Log.Msg($"[editor] project '{Session.Project.Folder}' closed.");
        Session = null;
        _shown = null;
    }

    /// <summary>After an edit: dresses the preview again when the NPC it shows may have changed.</summary>
    internal static void Touched(IReadOnlyList<string> ids, string path)
    {
        if (_shown == null || (ids != null && !ids.Contains(_shown))) return;
        if (path != null && path.StartsWith("appearance.distortion", StringComparison.Ordinal))
        {
            JObject n = Project?.FindNpc(_shown);
            if (n != null && !Busy) LookBridge.ReassertDistortion(n);
        }
        else if (path == null || path.StartsWith("appearance", StringComparison.Ordinal) || path.StartsWith("personify", StringComparison.Ordinal))
            ReapplyPreview();
    }

    /// <summary>A card export or a face render holds the preview character.</summary>
    private static bool Busy => CardsBridge.Busy || Faces.Busy;

    internal static void ShowPreview(string npcId)
    {
        _shown = npcId;
        ReapplyPreview();
    }

    internal static void ReapplyPreview()
    {
        JObject n = _shown == null ? null : Project?.FindNpc(_shown);
        if (n == null || Busy) return;
        LookBridge.Apply(Project, n);
    }

    internal static void SetStage(float x, float y, float width, float height) => Preview.SetStage(x, y, width, height);

    internal static void SetStageMode(string mode) => Preview.SetMode(mode);

    /// <summary>An event to the page.</summary>
    internal static void Emit(string name, JToken payload) => _surface?.Emit(name, payload?.ToString(Newtonsoft.Json.Formatting.None) ?? "null");

    /// <summary>A picture the page shows as s1://name.</summary>
    internal static void PublishImage(string name, byte[] png) => _surface?.PublishImage(name, png);

    /// <summary>Mounts the editor page and hands control back through returnToHub when it is left.</summary>
    internal static void Open(Action returnToHub)
    {
        if (_surface != null) { Core.Log.Warning("[editor] the editor is already open."); return; }
        try
        {
            _surface = Surfaces.Open(SurfaceId, Bundle, "Personify");
        }
        catch (Exception e)
        {
            Core.Log.Error($"[editor] the editor page could not be mounted: {e.Message}");
            returnToHub?.Invoke();
            return;
        }
        _returnToHub = returnToHub;
        _exitRequested = false;
        Calls.Register(_surface);
        WorldBridge.Reset();
        Preview.Show();
        Core.Log.Msg("[editor] opened.");
    }

    /// <summary>The page's exit: the editor closes on the next frame, outside the call.</summary>
    internal static void RequestExit() => _exitRequested = true;

    internal static void Close()
    {
        if (_surface == null) return;
        CloseProject();
        _surface.Close();
        _surface = null;
        Preview.Hide();
        Core.Log.Msg("[editor] closed.");
    }

    /// <summary>Every frame: the autosave, the card export and the face renders.</summary>
    internal static void Tick()
    {
        if (_exitRequested)
        {
            _exitRequested = false;
            var back = _returnToHub;
            Close();
            back?.Invoke();
        }
        Session?.Tick(Now);
        CardsBridge.Tick();
        Faces.Step();
    }
}
