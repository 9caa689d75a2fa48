using TMPro;
using UnityEngine;

namespace OdinsLatch
{
    /// <summary>
    /// Odin's remarks, one line at a time, in the game's own message font. The canvas and the scaling come from HudText.
    /// </summary>
    internal class OdinLine : MonoBehaviour
    {
        /// <summary>
        /// Vertical anchor as a fraction of screen height, so the line sits at 72% up whatever the
        /// resolution.
        /// </summary>
        private const float ScreenY = 0.72f;
        private const float FadeIn = 0.20f;
        private const float Hold = 2.5f;
        private const float FadeOut = 0.8f;
        private const float TextSize = 21f;

        private static readonly Color Tint = new Color(1f, 0.86f, 0.62f);

        private TMP_Text _text;
        /// <summary>
        /// Negative means no line is showing; Update does nothing until Show sets it to 0.
        /// </summary>
        private float _elapsed = -1f;

        /// <summary>Shows the line, replacing the one before, fading in, holding and fading out.</summary>
        public void Show(string line)
        {
            // With no font available yet the line is dropped, not queued.
            if (!EnsureText())
            {
                return;
            }
            _text.text = line;
            _elapsed = 0f;
            // Alpha is zeroed before activating so the new line never flashes at full opacity for
            // a frame.
            SetAlpha(0f);
            _text.gameObject.SetActive(true);
        }

        private void Update()
        {
            if (_elapsed < 0f || _text == null)
            {
                return;
            }
            _elapsed += Time.deltaTime;
            // 0.2 + 2.5 + 0.8 = 3.5 s from Show to hide.
            float total = FadeIn + Hold + FadeOut;
            if (_elapsed >= total)
            {
                _elapsed = -1f;
                _text.gameObject.SetActive(false);
                return;
            }
            // The lesser of the rising and falling ramps; e.g. at 0.1 s it is 0.5, at 3.1 s it is
            // (3.5 - 3.1) / 0.8 = 0.5, between them 1.
            float envelope = Mathf.Min(Mathf.Clamp01(_elapsed / FadeIn), Mathf.Clamp01((total - _elapsed) / FadeOut));
            // The timer keeps running while the HUD is hidden, so the line expires on schedule
            // rather than waiting to be seen.
            if (!HudVisible())
            {
                envelope = 0f;
            }
            SetAlpha(Mathf.SmoothStep(0f, 1f, envelope));
        }

        private void SetAlpha(float alpha)
        {
            Color c = Tint;
            c.a = alpha;
            _text.color = c;
        }

        /// <summary>Joins the shared canvas, once.</summary>
        private bool EnsureText()
        {
            if (_text != null)
            {
                return true;
            }

            _text = HudText.Create("OdinsLatch_Line", transform);
            if (_text == null)
            {
                return false;
            }
            RectTransform rt = (RectTransform)_text.transform;
            rt.anchorMin = new Vector2(0.5f, ScreenY);
            rt.anchorMax = new Vector2(0.5f, ScreenY);
            rt.sizeDelta = new Vector2(1400f, 160f);
            _text.fontSize = TextSize;
            return true;
        }

        /// <summary>Whether the game's HUD is up and not hidden by the user; read each frame.</summary>
        private static bool HudVisible()
        {
            return Hud.instance != null && !Hud.IsUserHidden() && Hud.instance.IsVisible();
        }

        private void OnDestroy()
        {
            if (_text != null)
            {
                // The text lives under the shared canvas, not this object, so it has to be
                // destroyed explicitly.
                Destroy(_text.gameObject);
            }
        }
    }
}
