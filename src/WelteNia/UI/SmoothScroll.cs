/*
 * Keeps a static list of attached ScrollRects and drives their scrolling from Tick, which must run
 * once per frame. Each Tick reads the wheel once; the entry whose viewport is under the mouse
 * moves a target 72 px per notch, and every animating entry eases its content's y toward its own
 * target. Entries whose ScrollRect, content or viewport is gone are dropped during Tick, and Clear
 * empties the list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace WelteNia.UI
{
    // Replaces a ScrollRect's built-in wheel handling with eased, fixed-step scrolling.
    public static class SmoothScroll
    {
        const float StepPx = 72f;
        const float Ease = 16f;

        static readonly List<Entry> _entries = new List<Entry>();

        sealed class Entry
        {
            public ScrollRect sr;
            /// <summary>
            /// Content anchoredPosition.y being eased toward; it only means something while
            /// animating is true.
            /// </summary>
            public float target;
            public bool animating;
        }

        public static void Attach(ScrollRect s)
        {
            if (s == null) return;
            // Attaching the same ScrollRect twice is ignored.
            for (int i = 0; i < _entries.Count; i++)
                if (_entries[i].sr == s) return;
            // Zero sensitivity turns off the ScrollRect's own wheel response, so only the eased
            // path here moves the content; Clamped stops any elastic overshoot past either end.
            s.scrollSensitivity = 0f;
            s.movementType = ScrollRect.MovementType.Clamped;
            _entries.Add(new Entry { sr = s });
        }

        public static void Clear()
        {
            _entries.Clear();
        }

        public static void Tick(Camera worldFallback = null)
        {
            if (_entries.Count == 0) return;
            float wheel = Input.mouseScrollDelta.y;
            Vector2 mouse = Input.mousePosition;
            float dt = Time.unscaledDeltaTime;
            // A zero delta would give an ease factor of 1 - e^0 = 0 and stall the motion for that
            // frame, so a 60 fps step is used instead.
            if (dt <= 0f) dt = 0.016f;
            bool scrolled = Mathf.Abs(wheel) > 0.01f;

            // Walking backward lets RemoveAt drop dead entries without skipping the next one.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                var e = _entries[i];
                if (e.sr == null || e.sr.content == null || e.sr.viewport == null)
                {
                    _entries.RemoveAt(i);
                    continue;
                }

                Camera cam = null;
                var canvas = e.sr.viewport.GetComponentInParent<Canvas>();
                // Screen-space overlay canvases need a null camera for the point test; other
                // render modes use the canvas camera, or the caller's fallback when it has none.
                if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                    cam = canvas.worldCamera != null ? canvas.worldCamera : worldFallback;

                // The scroll range is the content's overhang, e.g. 900 px of content in a 600 px
                // viewport allows 0..300; content shorter than the viewport gives 0.
                float max = Mathf.Max(0f, e.sr.content.rect.height - e.sr.viewport.rect.height);
                if (scrolled && RectTransformUtility.RectangleContainsScreenPoint(e.sr.viewport, mouse, cam))
                {
                    // The target is reseeded from the real position only when idle, so notches
                    // that arrive mid-animation add onto the target rather than onto the lagging
                    // position, e.g. target 200 with one notch up (wheel 1) becomes 128.
                    if (!e.animating) e.target = e.sr.content.anchoredPosition.y;
                    e.target = Mathf.Clamp(e.target - wheel * StepPx, 0f, max);
                    e.animating = true;
                }

                if (e.animating)
                {
                    var pos = e.sr.content.anchoredPosition;
                    // Frame-rate independent ease: at 60 fps each frame covers about 23% of the
                    // remaining distance.
                    // The target is kept inside the range, which can shrink while the animation runs.
                    e.target = Mathf.Clamp(e.target, 0f, max);
                    float y = Mathf.Lerp(pos.y, e.target, 1f - Mathf.Exp(-Ease * dt));
                    // The exponential ease never lands exactly, so within half a pixel it snaps to
                    // the target and stops animating.
                    if (Mathf.Abs(y - e.target) < 0.5f)
                    {
                        y = e.target;
                        e.animating = false;
                    }
                    pos.y = y;
                    e.sr.content.anchoredPosition = pos;
                }
            }
        }
    }
}
