/*
 * Finds every Button under a root, inactive ones included, gives visible ones the shared rounded
 * sprite, and sets up color-tint states. Tinting multiplies the image color by the state tint, so
 * ApplyStates stores the hover color on the image and expresses the other states as per-channel
 * ratios of it.
 */
using WelteNia.UI;
using UnityEngine;
using UnityEngine.UI;

namespace WelteNia.UI
{
    public static class Interactions
    {
        public static void PolishButtons(Transform root, bool round = true)
        {
            if (root == null)
            {
                return;
            }

            var buttons = root.GetComponentsInChildren<Button>(true);
            if (buttons == null)
            {
                return;
            }

            for (var i = 0; i < buttons.Length; i++)
            {
                var btn = buttons[i];
                if (btn == null)
                {
                    continue;
                }

                var img = btn.targetGraphic as Image ?? btn.GetComponent<Image>();
                // Images with alpha below 0.02 are skipped, so invisible hit areas keep their
                // sprite and transition.
                if (img == null || img.color.a < 0.02f)
                {
                    continue;
                }

                if (round)
                {
                    img.sprite = Theme.RoundedSprite();
                    img.type = Image.Type.Sliced;
                }

                ApplyStates(btn);
            }
        }

        public static void ApplyStates(Button btn)
        {
            var img = btn.targetGraphic as Image ?? btn.GetComponent<Image>();
            if (img == null)
            {
                return;
            }

            // This is read back from the image, so a second call on the same button lightens again
            // from the already lightened color.
            var baseColor = img.color;
            if (baseColor.a < 0.02f)
            {
                return;
            }

            var hover = Theme.Lighten(baseColor, 0.06f);
            var pressed = Theme.Darken(baseColor, 0.06f);
            var disabled = Color.Lerp(baseColor, Theme.BgPanel, 0.55f);
            disabled.a = baseColor.a * 0.6f;

            img.color = hover;

            var cb = btn.colors;
            // Example: Theme.Button red 0.2 gives hover 0.26, and the tint 0.2/0.26 ≈ 0.77 times
            // 0.26 renders 0.2 again.
            cb.normalColor = Ratio(baseColor, hover);
            // White leaves the hover color on the image unchanged.
            cb.highlightedColor = Color.white;
            cb.pressedColor = Ratio(pressed, hover);
            cb.selectedColor = Ratio(baseColor, hover);
            cb.disabledColor = Ratio(disabled, hover);
            cb.colorMultiplier = 1f;
            cb.fadeDuration = Theme.Fade;
            btn.colors = cb;
            btn.transition = Selectable.Transition.ColorTint;
        }

        /// <summary>
        /// A near-zero base channel yields 0. A target brighter than the base is capped at 1, so it
        /// renders at the base.
        /// </summary>
        private static Color Ratio(Color target, Color baseC)
        {
            return new Color(
                baseC.r <= 0.0001f ? 0f : Mathf.Clamp01(target.r / baseC.r),
                baseC.g <= 0.0001f ? 0f : Mathf.Clamp01(target.g / baseC.g),
                baseC.b <= 0.0001f ? 0f : Mathf.Clamp01(target.b / baseC.b),
                baseC.a <= 0.0001f ? 0f : Mathf.Clamp01(target.a / baseC.a));
        }
    }
}
