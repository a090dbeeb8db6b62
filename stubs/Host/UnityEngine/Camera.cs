// Stand-in for Unity's cameras, lights and ambient light. Nothing is rendered: a camera's Render
// only clears its target to the background colour.
namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = ~0;
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect { get; set; } = 1f;
        public Rect pixelRect { get; set; }
        public RenderTexture targetTexture { get; set; }

        public void Render()
        {
            var t = targetTexture;
            // With no target texture, or clear flags other than SolidColor, the call does nothing;
            // Unity would still draw the scene, to the screen when no target is set.
            if (t == null || clearFlags != CameraClearFlags.SolidColor) return;
            byte B(float v) => (byte)(System.Math.Clamp(v, 0f, 1f) * 255f + 0.5f);
            byte[] px = { B(backgroundColor.r), B(backgroundColor.g), B(backgroundColor.b), B(backgroundColor.a) };
            for (var i = 0; i < t.Pixels.Length; i += 4) System.Array.Copy(px, 0, t.Pixels, i, 4);
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    public static class RenderSettings
    {
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}
