/*
 * Keeps one static host panel under the canvas and a list of toast rows. Init must run before
 * Show, because Show drops every message while no host exists. Each Show builds a rounded panel
 * with a severity-colored bar and wrapped text, records its expiry, and restacks the rows. Tick,
 * called each frame, fades rows over their last 0.45 s, destroys expired ones and restacks the
 * survivors upward in list order, so the oldest sits lowest. Clear destroys the host along with
 * every row parented to it, and a later Init creates a fresh host.
 */
using System.Collections.Generic;
using S1API.UI;
using UnityEngine;
using UnityEngine.UI;

namespace WelteNia.UI
{
    // Short-lived notifications stacked bottom-center above the canvas; each fades out before it expires.
    public static class Toast
    {
        const float Ttl = 3.4f;
        const float FadeFor = 0.45f;
        const float Width = 480f;
        const float RowH = 40f;
        const float Gap = 8f;
        const float BaseY = 96f;

        static Transform _host;
        static readonly List<Entry> _entries = new List<Entry>();

        class Entry
        {
            public GameObject go;
            public CanvasGroup cg;
            public float expire;
        }

        public static void Init(Transform canvasRoot)
        {
            if (canvasRoot == null) return;
            // A host that already exists is kept, so repeated Init calls build only one.
            if (_host != null) return;
            var host = UIFactory.Panel("DD_ToastHost", canvasRoot, Theme.Clear, null, null, true);
            var img = host.GetComponent<Image>();
            if (img != null) img.raycastTarget = false;
            // Moving the host to the end of the canvas's children draws it over the siblings that
            // exist when Init runs.
            host.transform.SetAsLastSibling();
            _host = host.transform;
        }

        public static void Clear()
        {
            _entries.Clear();
            if (_host != null)
            {
                Object.Destroy(_host.gameObject);
                _host = null;
            }
        }

        public static void Show(string message, Severity sev = Severity.Info)
        {
            // Messages sent before Init, or empty ones, are silently dropped.
            if (_host == null || string.IsNullOrEmpty(message)) return;

            // Only the accent color is used here; the other two severity colors are discarded.
            Components.SeverityColors(sev, out Color accent, out _, out _);

            var go = UIFactory.Panel("toast", _host, Theme.BgElevated, null, null, false);
            var bg = go.GetComponent<Image>();
            if (bg != null)
            {
                bg.sprite = Theme.RoundedSprite();
                bg.type = Image.Type.Sliced;
                bg.raycastTarget = false;
            }
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            // Anchor and pivot both sit at the bottom center, so the y that Reflow assigns is the
            // distance from the canvas bottom to the toast's bottom edge.
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(Width, RowH);

            var outline = go.AddComponent<Outline>();
            outline.effectColor = Theme.HairlineStrong;
            outline.effectDistance = new Vector2(1f, -1f);

            // Severity-colored bar on the left edge.
            var bar = UIFactory.Panel("bar", go.transform, accent, null, null, false);
            var barImg = bar.GetComponent<Image>();
            if (barImg != null) barImg.raycastTarget = false;
            var barRt = bar.GetComponent<RectTransform>();
            barRt.anchorMin = new Vector2(0f, 0f);
            barRt.anchorMax = new Vector2(0f, 1f);
            barRt.pivot = new Vector2(0f, 0.5f);
            barRt.offsetMin = new Vector2(0f, 6f);
            // The bar is 4 px wide and inset 6 px from the row's top and bottom.
            barRt.offsetMax = new Vector2(4f, -6f);

            var text = UIFactory.Text("t", message, go.transform, 13, TextAnchor.MiddleLeft, FontStyle.Normal);
            text.color = Theme.TextPrimary;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Long messages wrap inside the fixed 40 px row, and any lines past its height are cut
            // off.
            text.verticalOverflow = VerticalWrapMode.Truncate;
            var textRt = text.rectTransform;
            textRt.anchorMin = new Vector2(0f, 0f);
            textRt.anchorMax = new Vector2(1f, 1f);
            // The 16 px left inset keeps the text clear of the 4 px severity bar.
            textRt.offsetMin = new Vector2(16f, 2f);
            textRt.offsetMax = new Vector2(-12f, -2f);

            var cg = go.AddComponent<CanvasGroup>();
            // Time.time follows the game's time scale, so toasts stop counting down while it is 0.
            _entries.Add(new Entry { go = go, cg = cg, expire = Time.time + Ttl });
            Reflow();
        }

        public static void Tick()
        {
            if (_entries.Count == 0) return;
            float now = Time.time;
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                var e = _entries[i];
                // A row destroyed elsewhere, for example along with the host, is simply dropped
                // from the list.
                if (e.go == null)
                {
                    _entries.RemoveAt(i);
                }
                else if (now >= e.expire)
                {
                    Object.Destroy(e.go);
                    _entries.RemoveAt(i);
                }
                else
                {
                    float left = e.expire - now;
                    // For example, with 0.225 s left the alpha is 0.225 / 0.45 = 0.5.
                    if (e.cg != null) e.cg.alpha = left < FadeFor ? Mathf.Clamp01(left / FadeFor) : 1f;
                }
            }
            // Restacking every tick closes the gaps left by rows removed in the loop above.
            Reflow();
        }

        static void Reflow()
        {
            float y = BaseY;
            for (int i = 0; i < _entries.Count; i++)
            {
                var rt = _entries[i].go != null ? _entries[i].go.GetComponent<RectTransform>() : null;
                if (rt == null) continue;
                rt.anchoredPosition = new Vector2(0f, y);
                // Each row sits 48 px above the one before, so the third row lands at 96 + 2 × 48
                // = 192.
                y += RowH + Gap;
            }
        }
    }
}
