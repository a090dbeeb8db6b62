// Stand-in for Unity's textures and ImageConversion: textures hold RGBA pixels, and PNG files are
// really encoded and decoded, through the BigGustave package.
using System.IO;
using BigGustave;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, RGB24 = 3 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        /// <summary>RGBA, four bytes a pixel, row 0 at the bottom as in Unity.</summary>
        internal byte[] Pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }

        internal void Resize(int w, int h)
        {
            width = w; height = h;
            Pixels = new byte[w * h * 4];
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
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
