/*
 * Holds the shared palette, timing and size constants, color helpers, and two procedurally drawn
 * white sprites. Each sprite is built on first request, kept in a static field and returned on
 * later calls. Because the sprites are white, their on-screen color comes from the Image color
 * they are drawn with. Interactions combines Lighten, Darken, BgPanel, Fade and RoundedSprite to
 * build button states.
 */
using UnityEngine;

namespace WelteNia.UI
{
    public static class Theme
    {
        public static readonly Color BgDeep      = new Color(0.043f, 0.047f, 0.063f, 1f);
        public static readonly Color BgBase      = new Color(0.063f, 0.071f, 0.094f, 1f);
        public static readonly Color BgPanel     = new Color(0.086f, 0.098f, 0.133f, 1f);
        public static readonly Color BgElevated  = new Color(0.114f, 0.129f, 0.173f, 1f);
        public static readonly Color SurfaceInput = new Color(0.051f, 0.059f, 0.082f, 1f);
        public static readonly Color Clear       = new Color(0f, 0f, 0f, 0f);

        public static readonly Color Hairline       = new Color(1f, 1f, 1f, 0.08f);
        public static readonly Color HairlineStrong = new Color(1f, 1f, 1f, 0.14f);
        /// <summary>
        /// ScrimPanel has BgBase's RGB at 0.82 alpha, and ScrimRow has BgElevated's RGB at 0.72
        /// alpha.
        /// </summary>
        public static readonly Color ScrimPanel     = new Color(0.063f, 0.071f, 0.094f, 0.82f);
        public static readonly Color ScrimRow       = new Color(0.114f, 0.129f, 0.173f, 0.72f);

        public static readonly Color TextPrimary    = new Color(0.925f, 0.929f, 0.945f, 1f);
        public static readonly Color TextMuted      = new Color(0.541f, 0.561f, 0.620f, 1f);
        public static readonly Color TextDisabled   = new Color(0.337f, 0.357f, 0.408f, 1f);

        public static readonly Color Accent         = new Color(0.369f, 0.416f, 0.824f, 1f);
        public static readonly Color AccentHover    = new Color(0.431f, 0.475f, 0.859f, 1f);
        public static readonly Color AccentPressed  = new Color(0.298f, 0.341f, 0.737f, 1f);
        public static readonly Color AccentSubtle   = new Color(0.125f, 0.133f, 0.227f, 1f);
        public static readonly Color AccentBorder   = new Color(0.486f, 0.525f, 0.910f, 1f);

        public static readonly Color Button         = new Color(0.200f, 0.212f, 0.263f, 1f);
        public static readonly Color Danger         = new Color(0.784f, 0.290f, 0.329f, 1f);
        public static readonly Color DangerText     = new Color(0.945f, 0.439f, 0.478f, 1f);
        public static readonly Color DangerSubtle   = new Color(0.165f, 0.082f, 0.094f, 1f);

        public static readonly Color Warning        = new Color(0.788f, 0.569f, 0.180f, 1f);
        public static readonly Color WarningText    = new Color(0.902f, 0.706f, 0.314f, 1f);
        public static readonly Color WarningSubtle  = new Color(0.165f, 0.133f, 0.071f, 1f);

        public static readonly Color Success        = new Color(0.184f, 0.659f, 0.467f, 1f);
        public static readonly Color SuccessText    = new Color(0.373f, 0.816f, 0.604f, 1f);
        public static readonly Color SuccessSubtle  = new Color(0.071f, 0.165f, 0.125f, 1f);

        public static readonly Color Info           = new Color(0.239f, 0.498f, 0.753f, 1f);
        public static readonly Color InfoText       = new Color(0.435f, 0.659f, 0.902f, 1f);
        public static readonly Color InfoSubtle     = new Color(0.071f, 0.125f, 0.192f, 1f);

        /// <summary>
        /// RadiusMd has the same value as the corner radius drawn into RoundedSprite.
        /// </summary>
        public const int RadiusMd = 6;
        /// <summary>
        /// Interactions writes this into each button's ColorBlock as the tint fade time in seconds.
        /// </summary>
        public const float Fade = 0.12f;

        public const int Caption = 11;
        public const int Body    = 13;
        public const int Label   = 14;
        public const int H3      = 16;
        public const int H2      = 20;
        public const int H1      = 28;

        /// <summary>
        /// Unity's overloaded null check also reports a destroyed sprite as null, so a destroyed
        /// cache is rebuilt on the next request.
        /// </summary>
        private static Sprite _rounded;
        private static Sprite _frame;

        /// <summary>
        /// Shifts each RGB channel by the same amount and clamps it to 0..1, leaving alpha as it
        /// was. For example, Accent red 0.369 lightened by 0.06 gives 0.429, and a channel at 0.98
        /// stops at 1.
        /// </summary>
        public static Color Lighten(Color c, float amount)
        {
            return new Color(
                Mathf.Clamp01(c.r + amount),
                Mathf.Clamp01(c.g + amount),
                Mathf.Clamp01(c.b + amount),
                c.a);
        }

        public static Color Darken(Color c, float amount)
        {
            // Darkening by 0.06 is lightening by -0.06, so each channel floors at 0.
            return Lighten(c, -amount);
        }

        public static Color WithAlpha(Color c, float a)
        {
            return new Color(c.r, c.g, c.b, a);
        }

        public static Sprite RoundedSprite()
        {
            if (_rounded != null)
            {
                return _rounded;
            }

            // DontUnloadUnusedAsset stops an unused-asset sweep from freeing the texture while
            // only the static sprite refers to it.
            var tex = new Texture2D(32, 32, TextureFormat.ARGB32, false)
            {
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            var clear = new Color32(0, 0, 0, 0);
            var white = new Color32(255, 255, 255, 255);
            const float cornerRadius = 6f;
            for (var y = 0; y < 32; y++)
            {
                for (var x = 0; x < 32; x++)
                {
                    // A pixel is cleared when it lies in a 6x6 corner block and more than 6 pixels
                    // from a circle center inset 6 from both edges. For example, (0,0) is 8.49
                    // from (6,6) and is cleared, while (5,5) is 1.41 away and stays white. The
                    // far-side centers sit at 25 because the last index is 31.
                    var inTL = x < cornerRadius && y < cornerRadius && Vector2.Distance(new Vector2(x, y), new Vector2(cornerRadius, cornerRadius)) > cornerRadius;
                    var inTR = x > 32 - 1 - cornerRadius && y < cornerRadius && Vector2.Distance(new Vector2(x, y), new Vector2(32 - 1 - cornerRadius, cornerRadius)) > cornerRadius;
                    var inBL = x < cornerRadius && y > 32 - 1 - cornerRadius && Vector2.Distance(new Vector2(x, y), new Vector2(cornerRadius, 32 - 1 - cornerRadius)) > cornerRadius;
                    var inBR = x > 32 - 1 - cornerRadius && y > 32 - 1 - cornerRadius && Vector2.Distance(new Vector2(x, y), new Vector2(32 - 1 - cornerRadius, 32 - 1 - cornerRadius)) > cornerRadius;
                    // The four tests mirror one another, so every corner is cut alike whichever
                    // way the y axis runs.
                    var outside = inTL || inTR || inBL || inBR;
                    tex.SetPixel(x, y, outside ? clear : white);
                }
            }

            // Apply uploads the SetPixel writes to the texture the sprite draws from.
            tex.Apply();
            // The 8-pixel slice border on each side exceeds the 6-pixel radius. With sliced
            // drawing the curved corners therefore stay unstretched while the middle stretches to
            // the button size.
            _rounded = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(8, 8, 8, 8));
            return _rounded;
        }

        public static Sprite FrameSprite()
        {
            if (_frame != null)
            {
                return _frame;
            }

            var tex = new Texture2D(32, 32, TextureFormat.ARGB32, false)
            {
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            var clear = new Color32(0, 0, 0, 0);
            var white = new Color32(255, 255, 255, 255);
            const int border = 3;
            for (var y = 0; y < 32; y++)
            {
                for (var x = 0; x < 32; x++)
                {
                    // Pixels within 3 of any edge are opaque and the inside is transparent, giving
                    // an outline whose color comes from the tint.
                    var onBorder = x < border || x >= 32 - border || y < border || y >= 32 - border;
                    tex.SetPixel(x, y, onBorder ? white : clear);
                }
            }

            tex.Apply();
            // The 4-pixel slice border covers the 3-pixel line, so sliced drawing keeps the line
            // width fixed. Only the edges stretch lengthwise and the empty middle fills the rest.
            _frame = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(4, 4, 4, 4));
            return _frame;
        }
    }
}
