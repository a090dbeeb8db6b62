// Stand-in for Unity's textures, sprites, render textures, Graphics.Blit and ImageConversion:
// textures hold RGBA pixels, blits and read-backs copy them, and PNG files are really encoded and
// decoded, through the BigGustave package. Nothing is rendered.
using System.IO;
using BigGustave;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum TextureWrapMode { Repeat, Clamp }

    public struct Rect
    {
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Texture : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>RGBA, four bytes a pixel, row 0 at the bottom as in Unity.</summary>
        internal byte[] Pixels;

        internal void Resize(int w, int h)
        {
            width = w; height = h;
            Pixels = new byte[w * h * 4];
        }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// format and mipChain are ignored, so pixels are always four bytes of RGBA.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }

        /// <summary>Copies a block of the active render texture into this texture at (x, y).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            // With no active render texture nothing is copied; Unity reads from the screen
            // instead.
            if (src == null) return;
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx >= src.width || sy >= src.height || dx >= width || dy >= height) continue;
                    System.Array.Copy(src.Pixels, (sy * src.width + sx) * 4, Pixels, (dy * width + dx) * 4, 4);
                }
        }

        /// <summary>
        /// Does nothing, as the pixel array is the only copy, while Unity uploads the pixels to the
        /// GPU.
        /// </summary>
        public void Apply() { }

        public Color32[] GetPixels32()
        {
            var px = new Color32[width * height];
            for (var i = 0; i < px.Length; i++) px[i] = new Color32(Pixels[i * 4], Pixels[i * 4 + 1], Pixels[i * 4 + 2], Pixels[i * 4 + 3]);
            return px;
        }

        /// <summary>A texture of one colour; for the stand-in game's assets.</summary>
        public static Texture2D Filled(int w, int h, Color32 c)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            for (var i = 0; i < t.Pixels.Length; i += 4) { t.Pixels[i] = c.r; t.Pixels[i + 1] = c.g; t.Pixels[i + 2] = c.b; t.Pixels[i + 3] = c.a; }
            return t;
        }

        public Il2CppStructArray<byte> GetRawTextureData() => (byte[])Pixels.Clone();
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Resize(width, height); }

        public int antiAliasing { get; set; } = 1;
        public void Release() { }

        /// <summary>
        /// Always makes a new texture, while Unity can hand back a pooled one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) => new(width, height, depth, format);
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect textureRect { get; set; }
    }

    public static class Graphics
    {
        /// <summary>Scales the source's (offset, offset + scale) window onto the whole target, nearest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                {
                    var sx = (int)((offset.x + scale.x * (x + 0.5f) / dest.width) * source.width);
                    var sy = (int)((offset.y + scale.y * (y + 0.5f) / dest.height) * source.height);
                    if (sx < 0 || sy < 0 || sx >= source.width || sy >= source.height) continue;
                    System.Array.Copy(source.Pixels, (sy * source.width + sx) * 4, dest.Pixels, (y * dest.width + x) * 4, 4);
                }
        }
    }

    public static class ImageConversion
    {
        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex)
        {
            // PNG rows run from the top. BigGustave's "Bgra32" reader takes the bytes in RGBA order.
            var rows = new byte[tex.Pixels.Length];
            var stride = tex.width * 4;
            for (var y = 0; y < tex.height; y++)
                System.Array.Copy(tex.Pixels, y * stride, rows, (tex.height - 1 - y) * stride, stride);
            return PngBuilder.FromBgra32Pixels(rows, tex.width, tex.height, true).Save();
        }

        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                // Only PNG data is read here; Unity's LoadImage also takes JPG.
                var png = Png.Open(new MemoryStream(data));
                tex.Resize(png.Width, png.Height);
                for (var y = 0; y < png.Height; y++)
                    for (var x = 0; x < png.Width; x++)
                    {
                        var p = png.GetPixel(x, y);
                        var i = ((png.Height - 1 - y) * png.Width + x) * 4;
                        tex.Pixels[i] = p.R; tex.Pixels[i + 1] = p.G; tex.Pixels[i + 2] = p.B; tex.Pixels[i + 3] = p.A;
                    }
                return true;
            }
            catch (System.Exception) { return false; }
        }
    }
}
