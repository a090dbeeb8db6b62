/*
 * Renders a character card as a 900x1260 straight-RGBA byte array, entirely in memory. Compose
 * paints layers in a fixed order onto a private Canvas: a brick wall, a height chart in a fixed
 * window, the caller's body art, a title band, and a dark facts panel with portrait, name, role
 * and lineage. Canvas fills rectangles opaquely and alpha-mixes everything else, forcing each
 * touched pixel opaque, so later layers simply cover earlier ones. Text goes through Font, which
 * reads a JSON glyph manifest and a zlib-packed one-byte-per-pixel coverage atlas from embedded
 * resources and caches each font by name for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Personify.Cards
{
    /// <summary>One character ready to be set in type.</summary>
    public sealed class CardArtInput
    {
        public string Name;
        public string Role;        // dealer, supplier, customer or townsfolk
        /// <summary>
        /// Uppercased for the title band, but appended unchanged to the footer link.
        /// </summary>
        public string Code;
        public string Creator;
        public string BasedOn;
        public string OriginalBy;
        /// <summary>Straight RGBA the size of the chart window (780x900).</summary>
        public byte[] Body;
        /// <summary>
        /// A square HeadSize x HeadSize RGBA image; it is drawn only when non-null and HeadSize is
        /// positive, and DrawScaled reads HeadSize*HeadSize*4 bytes from it.
        /// </summary>
        public byte[] Head;
        public int HeadSize;
    }

    public static class CardArt
    {
        /// <summary>
        /// The output buffer is Width*Height*4 = 4,536,000 bytes.
        /// </summary>
        public const int Width = 900, Height = 1260;

        // The chart window has to be the very same rectangle wherever the card is drawn.
        // ChartMeters is the height the chart window stands for.
        public const int ChartX = 60, ChartY = 110, ChartWidth = 780, ChartHeight = 900;
        /// <summary>
        /// DrawChart divides ChartHeight by this, giving 900/2.2 ≈ 409.09 pixels per metre.
        /// </summary>
        public const float ChartMeters = 2.2f;

        /// <summary>
        /// Reads exactly six hex digits after any leading '#'; fewer throws from Substring, and
        /// anything beyond six is ignored.
        /// </summary>
        private static Rgb Hex(string s)
        {
            s = s.TrimStart('#');
            return new Rgb(Convert.ToByte(s.Substring(0, 2), 16),
                           Convert.ToByte(s.Substring(2, 2), 16),
                           Convert.ToByte(s.Substring(4, 2), 16));
        }

        private static readonly Rgb Wall   = Hex("#6f7d72");   // sage wall
        private static readonly Rgb Mortar = Hex("#647168");
        private static readonly Rgb Vinyl  = Hex("#e9e9e2");   // the chart, white
        private static readonly Rgb Ink    = Hex("#1d221f");
        private static readonly Rgb Yellow = Hex("#e4c23b");
        private static readonly Rgb Paper  = Hex("#f1f1ec");
        private static readonly Rgb Muted  = Hex("#b9c0b9");

        /// <summary>
        /// The match is case-sensitive, so null, "townsfolk" and any unknown role all get the
        /// default colour.
        /// </summary>
        public static string RoleColorHex(string role)
        {
            switch (role)
            {
                case "dealer":   return "#d0503f";
                case "supplier": return "#5fa86f";
                case "customer": return "#5b8fc7";
                default:         return "#b8a98a";
            }
        }

        // ---------------------------------------------------------------- pixels

        private readonly struct Rgb
        {
            public readonly byte R, G, B;
            public Rgb(byte r, byte g, byte b) { R = r; G = g; B = b; }
        }

        /// <summary>
        /// Pixels are row-major RGBA at index (y*W+x)*4 and start as all zero until something is
        /// painted.
        /// </summary>
        private sealed class Canvas
        {
            public readonly int W, H;
            public readonly byte[] Pixels;

            public Canvas(int w, int h) { W = w; H = h; Pixels = new byte[w * h * 4]; }

            /// <summary>
            /// Clips the rectangle to the canvas and overwrites, not blends, with an opaque colour;
            /// a zero or negative size paints nothing.
            /// </summary>
            public void Fill(int x, int y, int w, int h, Rgb col)
            {
                int x0 = Math.Max(0, x), y0 = Math.Max(0, y);
                int x1 = Math.Min(W, x + w), y1 = Math.Min(H, y + h);
                for (int yy = y0; yy < y1; yy++)
                    for (int xx = x0; xx < x1; xx++)
                    {
                        int i = (yy * W + xx) * 4;
                        Pixels[i] = col.R; Pixels[i + 1] = col.G; Pixels[i + 2] = col.B; Pixels[i + 3] = 255;
                    }
            }

            /// Over-blend src pixels by their own alpha at (x, y). Both straight RGBA.
            public void Blend(byte[] src, int sw, int sh, int x, int y)
            {
                // src must hold sw*sh*4 bytes; source pixels that fall outside the canvas are
                // skipped one by one.
                for (int yy = 0; yy < sh; yy++)
                {
                    int cy = y + yy;
                    if (cy < 0 || cy >= H) continue;
                    for (int xx = 0; xx < sw; xx++)
                    {
                        int cx = x + xx;
                        if (cx < 0 || cx >= W) continue;
                        int s = (yy * sw + xx) * 4;
                        Mix((cy * W + cx) * 4, src[s], src[s + 1], src[s + 2], src[s + 3]);
                    }
                }
            }

            /// Bilinear scaled draw of src onto (x, y, w, h), alpha-respecting.
            public void DrawScaled(byte[] src, int sw, int sh, int x, int y, int w, int h)
            {
                for (int dy = 0; dy < h; dy++)
                    for (int dx = 0; dx < w; dx++)
                    {
                        // Maps output pixel centres to source pixel centres; halving 292 to 146,
                        // dx=0 gives fx=0.5, halfway between source columns 0 and 1.
                        float fx = (dx + 0.5f) * sw / w - 0.5f;
                        float fy = (dy + 0.5f) * sh / h - 0.5f;
                        // When upscaling, the first output pixels give fx below zero, which floors
                        // to -1 and clamps to 0, so edge pixels are repeated.
                        int ax = Clamp((int)Math.Floor(fx), sw), ay = Clamp((int)Math.Floor(fy), sh);
                        int bx = Clamp(ax + 1, sw), by = Clamp(ay + 1, sh);
                        float tx = fx - (float)Math.Floor(fx), ty = fy - (float)Math.Floor(fy);
                        var m = new float[4];
                        for (int k = 0; k < 4; k++)
                        {
                            // All four channels, alpha included, are interpolated as stored,
                            // without premultiplying.
                            float top = src[(ay * sw + ax) * 4 + k] * (1 - tx) + src[(ay * sw + bx) * 4 + k] * tx;
                            float bot = src[(by * sw + ax) * 4 + k] * (1 - tx) + src[(by * sw + bx) * 4 + k] * tx;
                            m[k] = top * (1 - ty) + bot * ty;
                        }
                        int cx = x + dx, cy = y + dy;
                        if (cx >= 0 && cy >= 0 && cx < W && cy < H)
                            Mix((cy * W + cx) * 4, (byte)m[0], (byte)m[1], (byte)m[2], (byte)m[3]);
                    }
            }

            /// <summary>
            /// Straight-alpha "over": with a=128, red 255 over black gives (255*128+0*127)/255 =
            /// 128. Alpha 0 leaves the pixel untouched; anything else makes it fully opaque.
            /// </summary>
            public void Mix(int i, byte r, byte g, byte b, byte a)
            {
                if (a == 0) return;
                int inv = 255 - a;
                Pixels[i]     = (byte)((r * a + Pixels[i]     * inv) / 255);
                Pixels[i + 1] = (byte)((g * a + Pixels[i + 1] * inv) / 255);
                Pixels[i + 2] = (byte)((b * a + Pixels[i + 2] * inv) / 255);
                Pixels[i + 3] = 255;
            }

            /// <summary>
            /// Pins an index to the range 0..n-1.
            /// </summary>
            private static int Clamp(int v, int n) => v < 0 ? 0 : (v >= n ? n - 1 : v);
        }

        /// <summary>
        /// Each glyph entry holds its atlas rectangle, its offset from pen and baseline, and its
        /// advance, all in atlas pixels before scaling.
        /// </summary>
        private sealed class Font
        {
            private readonly Dictionary<char, (int x, int y, int w, int h, int ox, int oy, float adv)> _glyphs
                = new Dictionary<char, (int, int, int, int, int, int, float)>();

            private int _aw;
            private byte[] _atlas;

            /// <summary>
            /// Shared by all callers; Load holds the lock while it reads resources, so concurrent
            /// first loads wait for each other.
            /// </summary>
            private static readonly Dictionary<string, Font> Cache = new Dictionary<string, Font>();

            public static Font Load(string name)
            {
                lock (Cache)
                {
                    if (Cache.TryGetValue(name, out var hit)) return hit;

                    var asm = typeof(CardArt).Assembly;
                    var font = new Font();

                    JObject man;
                    using (var r = new StreamReader(Resource(asm, name + ".json"))) man = JObject.Parse(r.ReadToEnd());
                    // "width" is the row stride of the decompressed atlas, one byte per pixel.
                    font._aw = (int)man["width"];
                    using (var z = new ZLibStream(Resource(asm, name + ".bin"), CompressionMode.Decompress))
                    using (var ms = new MemoryStream())
                    {
                        z.CopyTo(ms);
                        font._atlas = ms.ToArray();
                    }
                    foreach (var g in (JObject)man["glyphs"])
                    {
                        var o = (JObject)g.Value;
                        // Only the first character of each key is used, so a later key with the
                        // same first character replaces an earlier one.
                        font._glyphs[g.Key[0]] = ((int)o["x"], (int)o["y"], (int)o["w"], (int)o["h"],
                                                  (int)o["ox"], (int)o["oy"], (float)o["adv"]);
                    }
                    Cache[name] = font;
                    return font;
                }
            }

            private static Stream Resource(Assembly asm, string file)
            {
                string id = "Personify.Assets.card." + file;
                return asm.GetManifestResourceStream(id)
                       ?? throw new InvalidOperationException("card font resource " + id + " is missing");
            }

            /// <summary>
            /// Falls back to the '?' glyph; if that is absent too, both Measure and Draw skip the
            /// character.
            /// </summary>
            private bool TryGlyph(char ch, out (int x, int y, int w, int h, int ox, int oy, float adv) g)
                => _glyphs.TryGetValue(ch, out g) || _glyphs.TryGetValue('?', out g);

            public float Measure(string text, float scale, int tracking = 0)
            {
                float width = 0;
                foreach (char ch in text)
                    if (TryGlyph(ch, out var g)) width += g.adv * scale + tracking;
                // Tracking is added after every glyph and removed once at the end: two glyphs of
                // advance 30 at scale 0.8 with tracking 2 measure 24+2+24+2-2 = 50. Max keeps
                // empty text at 0.
                return Math.Max(0, width - tracking);
            }

            /// <summary>
            /// Antialiased glyph at an arbitrary scale.
            ///
            /// Every output pixel averages the atlas pixels it covers, so downsampling
            /// is an area filter rather than a stride.
            /// </summary>
            public void Draw(Canvas c, string text, int x, int baseline, Rgb col, float scale, int tracking = 0)
            {
                float pen = x;
                foreach (char ch in text)
                {
                    if (!TryGlyph(ch, out var g)) continue;

                    // The output box is rounded up so a partly covered edge pixel is still drawn.
                    int ow = (int)Math.Ceiling(g.w * scale), oh = (int)Math.Ceiling(g.h * scale);
                    float dx0 = pen + g.ox * scale, dy0 = baseline + g.oy * scale;

                    for (int dy = 0; dy < oh; dy++)
                    {
                        for (int dx = 0; dx < ow; dx++)
                        {
                            // The area of the atlas this one output pixel stands for.
                            float u0 = dx / scale, v0 = dy / scale;
                            // At scale 0.5, output column 3 covers atlas u from 6 to 8, so columns
                            // 6 and 7 are averaged.
                            float u1 = (dx + 1) / scale, v1 = (dy + 1) / scale;

                            int iu0 = (int)u0, iv0 = (int)v0;
                            // Clipping to the glyph size stops the box reading a neighbouring
                            // glyph in the atlas; at scale 2, column 3 covers u 1.5 to 2 and reads
                            // only column 1.
                            int iu1 = Math.Min(g.w, (int)Math.Ceiling(u1));
                            int iv1 = Math.Min(g.h, (int)Math.Ceiling(v1));

                            int sum = 0, n = 0;
                            for (int iv = iv0; iv < iv1; iv++)
                                for (int iu = iu0; iu < iu1; iu++)
                                {
                                    sum += _atlas[(g.y + iv) * _aw + g.x + iu];
                                    n++;
                                }
                            // n is zero when a rounded-up edge pixel starts beyond the glyph.
                            if (n == 0) continue;

                            int a = sum / n;
                            if (a == 0) continue;

                            // Only the glyph origin is rounded; pen stays a float, so fractional
                            // advances accumulate without drift.
                            int px = (int)Math.Round(dx0) + dx, py = (int)Math.Round(dy0) + dy;
                            if (px < 0 || py < 0 || px >= c.W || py >= c.H) continue;

                            c.Mix((py * c.W + px) * 4, col.R, col.G, col.B, (byte)a);
                        }
                    }
                    pen += g.adv * scale + tracking;
                }
            }
        }

        /// <summary>
        /// Layer order matters because later fills and blends cover earlier ones. Returns the
        /// canvas buffer itself.
        /// </summary>
        public static byte[] Compose(CardArtInput a)
        {
            var c = new Canvas(Width, Height);

            // 0 - Straight onto the wall, no paper of its own.
            DrawWall(c);

            // 1 - The height chart.
            DrawChart(c);

            // 2 - The body, drawn over the chart window.
            if (a.Body != null && a.Body.Length == ChartWidth * ChartHeight * 4)
                c.Blend(a.Body, ChartWidth, ChartHeight, ChartX, ChartY);

            // 3 - A dark band across the top with the title and the booking number.
            c.Fill(0, 0, Width, 96, Ink);
            // The first call for each font throws InvalidOperationException if its resources are
            // not embedded.
            var heavy = Font.Load("display");
            var label = Font.Load("label");
            var small = Font.Load("small");

            heavy.Draw(c, "NPC VAULT", ChartX, 76, Vinyl, 0.50f);
            string code = (a.Code ?? "").ToUpperInvariant();
            float cw = heavy.Measure(code, 0.50f);
            // Right-aligns the code to the chart's right edge at x=840, and the label is then
            // placed 14 px to its left.
            heavy.Draw(c, code, Width - ChartX - (int)cw, 76, Yellow, 0.50f);
            float bn = label.Measure("BOOKING NO.", 0.80f, 2);
            label.Draw(c, "BOOKING NO.", Width - ChartX - (int)cw - 14 - (int)bn, 70, Muted, 0.80f, 2);

            // 4 - The dark panel with the facts on it.
            int sy = ChartY + ChartHeight + 20, sh = Height - sy - 64;
            // With the constants, sy = 110+900+20 = 1030 and sh = 1260-1030-64 = 166, followed by
            // an 18 px role-coloured stripe on the left.
            c.Fill(ChartX, sy, ChartWidth, sh, Ink);
            c.Fill(ChartX, sy, 18, sh, Hex(RoleColorHex(a.Role)));

            // Their face, in a light frame.
            int hs = 146;
            // 840 is ChartX+ChartWidth, so hx = 684 and hy = 1040; the next two fills give a 3 px
            // light border around a dark square.
            int hx = 840 - hs - 10, hy = sy + 10;
            c.Fill(hx - 3, hy - 3, hs + 6, hs + 6, Vinyl);
            c.Fill(hx, hy, hs, hs, Hex("#2a302c"));
            if (a.Head != null && a.HeadSize > 0) c.DrawScaled(a.Head, a.HeadSize, a.HeadSize, hx, hy, hs, hs);

            // 840-146-10-24-100 = 560, so text from x=100 stops 24 px short of the portrait.
            int textWidth = 840 - hs - 10 - 24 - 100;
            string nm = (a.Name ?? "Unknown").ToUpperInvariant();
            // Scale the name down rather than cutting it: nobody's name loses a letter to fit on
            // a card, and nobody's card grows a second line to hold it.
            float nameScale = Math.Min(0.78f, textWidth / Math.Max(1f, heavy.Measure(nm, 1f)));
            // A name measuring 800 at scale 1 draws at 560/800 = 0.7; shorter names are capped at
            // 0.78, and Max(1f) avoids dividing by zero when no glyphs match.
            heavy.Draw(c, nm, 100, sy + 92, Paper, nameScale);

            // A null role reads TOWNSFOLK here and also takes the default stripe colour.
            string sub = (a.Role ?? "townsfolk").ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(a.Creator)) sub += "  ·  BY " + a.Creator.ToUpperInvariant();
            label.Draw(c, Fit(label, sub, textWidth, 0.80f, 2), 100, sy + 128, Muted, 0.80f, 2);

            if (!string.IsNullOrWhiteSpace(a.BasedOn) || !string.IsNullOrWhiteSpace(a.OriginalBy))
            {
                // BasedOn is uppercased while OriginalBy keeps its case; with both present the
                // line reads "Remix of X, original by Y".
                string lineage = string.IsNullOrWhiteSpace(a.BasedOn) ? null : "Remix of " + a.BasedOn.ToUpperInvariant();
                if (!string.IsNullOrWhiteSpace(a.OriginalBy))
                    lineage = lineage == null ? "Original by " + a.OriginalBy : lineage + ", original by " + a.OriginalBy;
                small.Draw(c, Fit(small, lineage, textWidth, 0.80f), 100, sy + 154, Muted, 0.80f);
            }

            // A null Code concatenates as nothing, leaving the link ending in a slash.
            small.Draw(c, "npc-cards.example/c/" + a.Code, ChartX, Height - 22, Vinyl, 1f);
            float tagw = small.Measure("NPC CARD", 0.90f, 2);
            small.Draw(c, "NPC CARD", Width - ChartX - (int)tagw, Height - 22, Muted, 0.90f, 2);

            return c.Pixels;
        }

        /// <summary>Returns the text as is if it fits, or cuts it down until it fits with an ellipsis.</summary>
        private static string Fit(Font f, string text, int width, float scale, int tracking = 0)
        {
            // Drops one character per pass and re-measures with the ellipsis attached; it stops at
            // one character, so very narrow widths can still come out wider. TrimEnd keeps a space
            // from sitting before the dots.
            if (f.Measure(text, scale, tracking) <= width) return text;
            while (text.Length > 1 && f.Measure(text + "...", scale, tracking) > width)
                text = text.Substring(0, text.Length - 1);
            return text.TrimEnd() + "...";
        }

        // ------------------------------------------------------------------ scene

        private static void DrawWall(Canvas c)
        {
            // The wall colour fills everything first, and mortar lines are drawn over it.
            c.Fill(0, 0, Width, Height, Wall);

            // Stretcher bond: rows of blocks with the joints broken between them.
            const int row = 46, brick = 92;
            // Rows are 46 px apart, 28 from y=0 to 1242; odd rows shift their joints by half a 92
            // px block.
            for (int y = 0, r = 0; y < Height; y += row, r++)
            {
                c.Fill(0, y, Width, 2, Mortar);
                for (int x = (r % 2) * (brick / 2); x < Width; x += brick)
                    c.Fill(x, y, 2, row, Mortar);
            }
        }

        private static void DrawChart(Canvas c)
        {
            c.Fill(ChartX, ChartY, ChartWidth, ChartHeight, Vinyl);
            var heavy = Font.Load("display");

            // The chart spans ChartMeters from the floor up: a full line and a label every foot,
            // a long tick every six inches and a short one every three.
            float ppm = ChartHeight / ChartMeters;
            // The floor is at y = 1010, the bottom of the chart window.
            int floorY = ChartY + ChartHeight;

            // 2.2 m is about 86.6 inches, so the loop runs from 3 to 84 and labels run from 1' to
            // 7'.
            for (int inch = 3; inch * 0.0254f < ChartMeters; inch += 3)
            {
                // At 12 inches, 0.3048*409.09 ≈ 124.7 rounds to 125, giving y = 885.
                int y = floorY - (int)Math.Round(inch * 0.0254f * ppm);

                if (inch % 12 == 0)
                {
                    c.Fill(ChartX, y - 2, ChartWidth, 4, Ink);
                    // Each foot label is drawn at x=124, with its baseline 42 px below the line.
                    heavy.Draw(c, (inch / 12) + "'", ChartX + 64, y + 42, Ink, 0.36f);
                }
                else
                {
                    // Six-inch ticks are 56 px long and three-inch ticks 28 px, mirrored at both
                    // edges of the chart.
                    int w = (inch % 6 == 0) ? 56 : 28;
                    c.Fill(ChartX, y - 1, w, 2, Ink);
                    c.Fill(ChartX + ChartWidth - w, y - 1, w, 2, Ink);
                }
            }

            // The loop starts at 3 inches, so the floor line is drawn separately, just inside the
            // window's bottom edge.
            c.Fill(ChartX, floorY - 4, ChartWidth, 4, Ink);
        }
    }
}
