/*
 * Keeps one preview avatar and its camera as static state. Show creates both once and Hide
 * destroys them; the other entry points do nothing, or return false, while they are absent. Apply
 * turns a draft's hex colours, layer lists and bone distortion into AvatarSettings, and
 * SeedFromMenu turns the menu character's settings back into a draft. Frame runs after every
 * change of look, turn, zoom or mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.UI.MainMenu;
using Personify.Project;
using UnityEngine;

namespace Personify.Editor;

/// <summary>
/// The preview character on the editor's stage: an avatar of the game's own, with a camera that
/// shows it in the page's stage rectangle. It wears the look of the NPC being edited.
/// </summary>
public static class Preview
{
    /// <summary>
    /// These are metres from the framing target. SetMode jumps to BodyDistance or FaceDistance, and
    /// ZoomCamera keeps the distance between MinDistance and MaxDistance.
    /// </summary>
    private const float BodyDistance = 3.2f, FaceDistance = 0.9f, MinDistance = 0.5f, MaxDistance = 6f;

    private static GameObject _rig;
    private static Avatar _avatar;
    private static Camera _camera;
    /// <summary>
    /// Hide does not reset _distance or _mode, so a later Show frames with the last zoom and mode.
    /// </summary>
    private static float _distance = BodyDistance;
    private static string _mode = "body";

    /// <summary>Puts the preview character on the stage, in the menu character's look.</summary>
    public static void Show()
    {
        if (_rig != null) return;
        _rig = new GameObject("Personify_Preview");
        _avatar = _rig.AddComponent<Avatar>();
        var menu = MenuAvatar();
        // Without a menu character or its settings, no look is loaded until Apply is called.
        if (menu?.CurrentSettings != null) _avatar.LoadAvatarSettings(menu.CurrentSettings);
        _camera = new GameObject("Personify_PreviewCam").AddComponent<Camera>();
        _camera.clearFlags = CameraClearFlags.SolidColor;
        _camera.backgroundColor = new Color(0.11f, 0.12f, 0.16f, 1f);
        _camera.fieldOfView = 30f;
        Frame();
    }

    public static void Hide()
    {
        if (_rig != null) UnityEngine.Object.Destroy(_rig);
        if (_camera != null) UnityEngine.Object.Destroy(_camera.gameObject);
        _rig = null;
        _avatar = null;
        _camera = null;
    }

    /// <summary>
    /// Passing true also finds inactive objects, so a disabled menu rig still counts; with several
    /// rigs, the first one found wins.
    /// </summary>
    private static Avatar MenuAvatar() => UnityEngine.Object.FindObjectsOfType<MainMenuRig>(true).FirstOrDefault()?.Avatar;

    /// <summary>Dresses the preview character; false when it is not on the stage.</summary>
    public static bool Apply(NpcProject shell, NpcDraft draft)
    {
        if (_avatar == null) return false;
        AppearanceDraft d = draft.Appearance ?? new AppearanceDraft();
        // With no shell or folder name the folder stays null, and Layers then drops every layer
        // that names a project picture.
        string folder = shell?.FolderName == null ? null : ProjectFiles.ProjectDir(shell.FolderName);
        var s = new AvatarSettings
        {
            Gender = d.Gender, Height = d.Height, Weight = d.Weight,
            SkinColor = ColorOf(d.SkinColor), HairPath = d.HairPath, HairColor = ColorOf(d.HairColor),
            EyebrowScale = d.EyebrowScale, EyebrowThickness = d.EyebrowThickness,
            EyebrowRestingHeight = d.EyebrowRestingHeight, EyebrowRestingAngle = d.EyebrowRestingAngle,
            // Eyelids that follow the skin take its colour.
            LeftEyeLidColor = ColorOf(d.EyelidFollowsSkin ? d.SkinColor : d.LeftEyeLidColor),
            RightEyeLidColor = ColorOf(d.EyelidFollowsSkin ? d.SkinColor : d.RightEyeLidColor),
            LeftEyeTop = d.LeftEyeTop, LeftEyeBottom = d.LeftEyeBottom, RightEyeTop = d.RightEyeTop, RightEyeBottom = d.RightEyeBottom,
            EyeballMaterial = d.EyeballMaterial, EyeBallTint = ColorOf(d.EyeBallTint), PupilDilation = d.PupilDilation,
            FaceLayers = Layers(d.FaceLayers, folder, draft.Id),
            BodyLayers = Layers(d.BodyLayers, folder, draft.Id),
            Accessories = Layers(d.Accessories, folder, draft.Id),
        };
        _avatar.LoadAvatarSettings(s);
        // Distortion runs after the new settings load, so the draft's bone scales act on the fresh
        // look.
        ReassertDistortion(draft);
        Frame();
        return true;
    }

    /// <summary>Visible layers; a project picture is resolved under the project's folder.</summary>
    private static List<AvatarLayer> Layers(List<LayerDraft> from, string folder, string id)
    {
        var list = new List<AvatarLayer>();
        foreach (LayerDraft l in from ?? new List<LayerDraft>())
        {
            if (!l.Visible) continue;
            string path = l.Path;
            // A Source names a picture inside the project and overrides Path. With folder F and
            // Source "tattoo.png" the path is F/tattoo.png; a missing file skips the layer with a
            // warning.
            if (!string.IsNullOrEmpty(l.Source))
            {
                path = folder == null ? null : Path.Combine(folder, l.Source);
                if (path == null || !File.Exists(path))
                {
                    Core.Log?.Warning($"[preview] '{id}': picture '{l.Source}' is not in the project - the layer is left out.");
                    continue;
                }
            }
            // A layer with no Source and no Path is dropped without a warning.
            if (!string.IsNullOrEmpty(path)) list.Add(new AvatarLayer { Path = path, Tint = ColorOf(l.Tint) });
        }
        return list;
    }

    /// <summary>Bone scales and hidden bones of the draft, on the current look.</summary>
    public static void ReassertDistortion(NpcDraft draft)
    {
        if (_avatar == null) return;
        var dist = draft.Appearance?.Distortion ?? new Dictionary<string, BoneDistortionDraft>();
        foreach (Transform bone in _avatar.Bones)
        {
            // Keys match bone names case-insensitively. With no match, FirstOrDefault yields a
            // default pair whose Value is null.
            var b = dist.FirstOrDefault(kv => string.Equals(kv.Key, bone.name, StringComparison.OrdinalIgnoreCase)).Value;
            // Bones without an entry go back to unit scale, so distortion removed from the draft
            // also leaves the preview; Hide shrinks a bone to zero.
            bone.localScale = b == null ? new Vector3(1, 1, 1) : b.Hide ? Vector3.zero : new Vector3(b.ScaleX, b.ScaleY, b.ScaleZ);
        }
    }

    /// <summary>The main-menu character's look as a draft; the draft's defaults without one.</summary>
    public static AppearanceDraft SeedFromMenu()
    {
        var d = new AppearanceDraft();
        AvatarSettings s = MenuAvatar()?.CurrentSettings;
        if (s == null) return d;
        d.Gender = s.Gender; d.Height = s.Height; d.Weight = s.Weight;
        d.SkinColor = HexOf(s.SkinColor); d.HairPath = s.HairPath ?? ""; d.HairColor = HexOf(s.HairColor);
        d.EyebrowScale = s.EyebrowScale; d.EyebrowThickness = s.EyebrowThickness;
        d.EyebrowRestingHeight = s.EyebrowRestingHeight; d.EyebrowRestingAngle = s.EyebrowRestingAngle;
        d.LeftEyeLidColor = HexOf(s.LeftEyeLidColor); d.RightEyeLidColor = HexOf(s.RightEyeLidColor);
        d.LeftEyeTop = s.LeftEyeTop; d.LeftEyeBottom = s.LeftEyeBottom; d.RightEyeTop = s.RightEyeTop; d.RightEyeBottom = s.RightEyeBottom;
        d.EyeballMaterial = s.EyeballMaterial ?? "Default"; d.EyeBallTint = HexOf(s.EyeBallTint); d.PupilDilation = s.PupilDilation;
        // The colours are compared as hex strings after rounding. Skin and both lids all "#C68642"
        // give true; one differing lid gives false.
        d.EyelidFollowsSkin = d.LeftEyeLidColor == d.SkinColor && d.RightEyeLidColor == d.SkinColor;
        // Seeded layers carry only Path and Tint; everything else, such as Source and Visible,
        // keeps LayerDraft's defaults.
        foreach (var (src, dst) in new[] { (s.FaceLayers, d.FaceLayers), (s.BodyLayers, d.BodyLayers), (s.Accessories, d.Accessories) })
            foreach (AvatarLayer l in src ?? new List<AvatarLayer>())
                dst.Add(new LayerDraft { Path = l.Path, Tint = HexOf(l.Tint) });
        return d;
    }

    /// <summary>"#RRGGBB".</summary>
    public static string HexOf(Color c)
    {
        // Each channel is clamped to 0..1, scaled to 0..255 and rounded half to even. Color(1,
        // 0.5, 0) gives 255, 128 and 0, which is "#FF8000".
        static int B(float v) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
        return $"#{B(c.r):X2}{B(c.g):X2}{B(c.b):X2}";
    }

    private static Color ColorOf(string hex)
    {
        // Anything other than '#' and six hex digits gives white, e.g. "#FFF" or "FF8000".
        // "#FF8000" parses to red 1, green 128/255 ≈ 0.502 and blue 0, with alpha 1.
        if (string.IsNullOrEmpty(hex) || hex.Length != 7 || hex[0] != '#'
            || !int.TryParse(hex.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out int v))
            return Color.white;
        return new Color(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f);
    }

    public static Transform HeadTransform() => _avatar?.HeadBone;
    public static Transform AvatarRoot() => _avatar == null ? null : _avatar.transform;
    public static Vector3 FacingDirection() => _avatar == null ? Vector3.forward : _avatar.transform.forward;

    /// <summary>Turns the character by that many degrees.</summary>
    public static void RotateAvatar(float degrees)
    {
        if (_avatar == null) return;
        // Only the yaw is kept and increased, so any pitch or roll on the avatar root is reset to
        // zero.
        _avatar.transform.rotation = Quaternion.Euler(0, _avatar.transform.eulerAngles.y + degrees, 0);
        Frame();
    }

    /// <summary>Moves the camera that many metres closer (negative: further).</summary>
    public static void ZoomCamera(float delta)
    {
        // A positive delta moves closer: 3.2 with delta 3 gives 0.2, which is clamped up to 0.5.
        // The distance is kept even with no avatar.
        _distance = Math.Clamp(_distance - delta, MinDistance, MaxDistance);
        Frame();
    }

    /// <summary>The page's stage rectangle, in page pixels.</summary>
    public static void SetStage(float x, float y, float width, float height)
    {
        // The rectangle is not stored, so a stage set before Show does not reach the camera that
        // Show creates.
        if (_camera != null) _camera.pixelRect = new Rect(x, y, width, height);
    }

    /// <summary>"face" frames the head, anything else the whole body.</summary>
    public static void SetMode(string mode)
    {
        _mode = mode == "face" ? "face" : "body";
        // Changing mode drops any zoom and restarts at that mode's default distance.
        _distance = _mode == "face" ? FaceDistance : BodyDistance;
        Frame();
    }

    /// <summary>The camera in front of the character, looking at the body's middle or the head.</summary>
    private static void Frame()
    {
        if (_avatar == null || _camera == null) return;
        // Face mode falls back to the body target when there is no head bone; the body target is
        // 0.9 m above the avatar's root.
        Vector3 target = _mode == "face" && HeadTransform() != null
            ? HeadTransform().position
            : _avatar.transform.position + Vector3.up * 0.9f;
        // The camera stands in front of the character, along its facing, and looks back. With the
        // root at the origin facing +Z in body mode, it sits at (0, 0.9, 3.2).
        _camera.transform.position = target + FacingDirection() * _distance;
        _camera.transform.LookAt(target);
    }
}
