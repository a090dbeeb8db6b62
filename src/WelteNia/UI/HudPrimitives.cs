/*
 * Builds HUD pieces on the S1API UIFactory with raycast targeting turned off, so none of them
 * intercept pointer input, and positions them through RectTransforms whose pivot matches their
 * anchor.
 */
using S1API.UI;
using UnityEngine;
using UnityEngine.UI;

namespace WelteNia.UI
{
    // Small building blocks for HUD elements: non-interactive labels, rounded pills, outlines and placement.
    public static class HudPrimitives
    {
        public static Text Label(Transform parent, string name, int size, Color color, TextAnchor anchor = TextAnchor.MiddleCenter, FontStyle style = FontStyle.Normal)
        {
            var t = UIFactory.Text(name, "", parent, size, anchor, style);
            t.color = color;
            t.raycastTarget = false;
            // Overflow on both axes means the text is never wrapped or clipped, so the rect size
            // does not limit what shows.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        public static GameObject Pill(Transform parent, string name, Color color)
        {
            var go = UIFactory.Panel(name, parent, color, null, null, false);
            var img = go.GetComponent<Image>();
            // A sliced rounded sprite keeps its corners at a fixed size while the pill is
            // stretched to any width or height.
            img.sprite = Theme.RoundedSprite();
            img.type = Image.Type.Sliced;
            img.raycastTarget = false;
            return go;
        }

        public static void Outline(GameObject go, Color color)
        {
            var o = go.AddComponent<Outline>();
            o.effectColor = color;
            // A 1 px offset to the right and down; with useGraphicAlpha off, the outline keeps its
            // own alpha instead of being multiplied by the graphic's.
            o.effectDistance = new Vector2(1f, -1f);
            o.useGraphicAlpha = false;
        }

        // Anchors and pivots at (ax, ay), then positions and sizes.
        public static void Place(Component c, float ax, float ay, float x, float y, float w, float h)
        {
            var rt = c as RectTransform ?? c.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(ax, ay);
            rt.anchorMax = new Vector2(ax, ay);
            // With the pivot equal to the anchor, x and y measure from the same point on both
            // rects, e.g. (1,0) with x = -10, y = 10 puts the element's bottom-right corner 10 px
            // left of and 10 px above the parent's bottom-right corner.
            rt.pivot = new Vector2(ax, ay);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
        }

        public static void Place(GameObject go, float ax, float ay, float x, float y, float w, float h)
        {
            Place(go.GetComponent<RectTransform>(), ax, ay, x, y, w, h);
        }

        // Fills the parent, inset by left/top/right/bottom.
        public static void Stretch(RectTransform rt, float l, float t, float r, float b)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(l, b);
            // The right and top insets are negated so positive values move the top-right corner
            // inward, e.g. r = 8, t = 4 gives offsetMax (-8, -4).
            rt.offsetMax = new Vector2(-r, -t);
        }
    }
}
