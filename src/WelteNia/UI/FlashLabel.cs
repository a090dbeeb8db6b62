/*
 * Shows a centered bold label that pops in from 1.4x scale, stays opaque, then fades and hides
 * itself 1.2 s after the last Trigger. The owner calls Trigger to start or restart it and Tick
 * every frame, passing times from the same clock to both.
 */
using UnityEngine;
using UnityEngine.UI;

namespace WelteNia.UI
{
    // Punchy, self-contained center flash for HUD milestones: the text starts big, holds, fades.
    // No per-frame work unless showing.
    public sealed class FlashLabel
    {
        const float Dur = 1.2f;
        const float ScaleIn = 0.18f;
        const float FadeOut = 0.40f;

        readonly GameObject _root;
        readonly Text _text;
        readonly CanvasGroup _cg;
        /// <summary>
        /// Time of the latest Trigger; Tick measures elapsed time from here, so a retrigger
        /// restarts the whole animation.
        /// </summary>
        float _start;
        /// <summary>
        /// The last applied text and color are cached so the Text component is only touched when
        /// they actually change.
        /// </summary>
        string _lastText;
        Color _lastColor;

        public GameObject Root => _root;

        public FlashLabel(Transform parent, int size)
        {
            _text = HudPrimitives.Label(parent, "hud_flash", size, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            _root = _text.gameObject;
            _cg = _root.AddComponent<CanvasGroup>();
            // The flash never catches pointer input, so clicks pass through to whatever lies under
            // it.
            _cg.blocksRaycasts = false;
            _cg.interactable = false;
            _root.SetActive(false);
        }

        public void Trigger(string text, Color color, float now)
        {
            if (text != _lastText) { _lastText = text; _text.text = text; }
            if (color != _lastColor) { _lastColor = color; _text.color = color; }
            _start = now;
            if (!_root.activeSelf) _root.SetActive(true);
        }

        // Driven manually each frame by its owner (no MonoBehaviour needed).
        public void Tick(float now)
        {
            if (!_root.activeSelf) return;
            float t = now - _start;
            if (t >= Dur) { _root.SetActive(false); return; }
            // Scale eases from 1.4 down to 1 over the first 0.18 s, e.g. at t = 0.09 the label is
            // at 1.2x.
            float s = t < ScaleIn ? Mathf.Lerp(1.4f, 1f, t / ScaleIn) : 1f;
            _root.transform.localScale = new Vector3(s, s, 1f);
            float toEnd = Dur - t;
            // Alpha drops linearly over the last 0.4 s, e.g. at t = 1.0 there is 0.2 s left,
            // giving alpha 0.5.
            _cg.alpha = toEnd < FadeOut ? Mathf.Clamp01(toEnd / FadeOut) : 1f;
        }
    }
}
