using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsLatch
{
    /// <summary>
    /// An on-screen text layer set in the game's own TextMeshPro font. Nothing is bundled: the font asset and material are taken off the game's centre message text.
    ///
    /// The texts live on a screen space overlay canvas of their own, sorted above the game's UI. They are styled by plain values. The canvas is scaled by the screen size and the game's own GUI scale.
    /// </summary>
    internal static class HudText
    {
        private static Canvas _canvas;

        /// <summary>null while the game has no message text to take the font from; the caller tries again later.</summary>
        public static TMP_Text Create(string name, Transform owner)
        {
            // Both the message HUD and its centre text can be absent early on; any missing piece
            // returns null so the caller retries on a later Show.
            TMP_Text template = MessageHud.instance != null ? MessageHud.instance.m_messageCenterText : null;
            if (template == null || template.font == null || !EnsureCanvas(owner))
            {
                return null;
            }

            // RectTransform is given at creation so the cast below always holds.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_canvas.transform, false);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            // The shared material is copied with the font so the outline below matches the game's
            // own text look.
            text.font = template.font;
            text.fontSharedMaterial = template.fontSharedMaterial;
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.Normal;
            // The text never catches clicks, so the game's UI under it keeps working.
            text.raycastTarget = false;
            text.outlineWidth = 0.15f;
            text.outlineColor = new Color32(0, 0, 0, 200);
            RectTransform rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            return text;
        }

        /// <summary>The shared overlay canvas, made once under the owner and kept scaled by a Scale component.</summary>
        private static bool EnsureCanvas(Transform owner)
        {
            // One canvas serves every text; later calls reuse it whatever owner they pass.
            if (_canvas != null)
            {
                return true;
            }
            GameObject go = new GameObject("OdinsLatch_Canvas");
            go.transform.SetParent(owner, false);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order keeps these texts drawn above the game's overlay canvases.
            _canvas.sortingOrder = 5000;
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            // Constant pixel size leaves scaleFactor entirely to the Scale component, which sets
            // it every frame.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            go.AddComponent<Scale>().Scaler = scaler;
            Plugin.Log.LogInfo("On-screen text layer created.");
            return true;
        }

        /// <summary>
        /// Sized by the screen against a 1920x1080 reference, then by the game's own GUI scale and the TextScale setting; falling back to the screen size alone if the GUI scale can't be found. Updated each frame.
        /// </summary>
        private sealed class Scale : MonoBehaviour
        {
            private const float ReferenceWidth = 1920f;
            private const float ReferenceHeight = 1080f;

            internal CanvasScaler Scaler;

            /// <summary>Resolved once; null, with one logged warning, where the game's field can't be found.</summary>
            private static readonly AccessTools.FieldRef<float> GameGuiScale = TryFindGuiScale();

            private static AccessTools.FieldRef<float> TryFindGuiScale()
            {
                // Looked up by name, so a game update that renames or moves the field lands in the
                // fallback rather than throwing.
                System.Reflection.FieldInfo field = AccessTools.Field(typeof(GuiScaler), "m_largeGuiScale");
                if (field == null || field.FieldType != typeof(float) || !field.IsStatic)
                {
                    Plugin.Log.LogWarning("Couldn't find the game's GUI scale; text follows the screen size only.");
                    return null;
                }
                return AccessTools.StaticFieldRefAccess<float>(field);
            }

            /// <summary>
            /// Starts at -1 so the first computed scale is always logged when debug logging is on.
            /// </summary>
            private float _logged = -1f;

            private void Update()
            {
                if (Scaler == null)
                {
                    return;
                }
                // A zero or negative GUI scale would hide or flip the text, so it is treated as 1.
                float guiScale = GameGuiScale != null ? GameGuiScale() : 1f;
                if (guiScale <= 0f)
                {
                    guiScale = 1f;
                }
                // Min of the two ratios keeps text inside a narrow or short screen; e.g. 2560x1080
                // gives min(1.333, 1.0) = 1.0, times GUI scale 1.1 and TextScale 1 gives 1.1.
                float scale = Mathf.Min(Screen.width / ReferenceWidth, Screen.height / ReferenceHeight) * guiScale * Plugin.TextScale.Value;
                // Written only on a real change, since setting scaleFactor rebuilds the canvas
                // layout.
                if (Mathf.Abs(Scaler.scaleFactor - scale) > 0.0001f)
                {
                    Scaler.scaleFactor = scale;
                }
                // Logs only when the scale changes, not every frame.
                if (Plugin.DebugLog.Value && Mathf.Abs(_logged - scale) > 0.0001f)
                {
                    _logged = scale;
                    Plugin.Log.LogInfo($"Text scale {scale:0.###}: screen {Screen.width}x{Screen.height}, game GUI scale {guiScale:0.##}, TextScale {Plugin.TextScale.Value:0.##}.");
                }
            }
        }
    }
}
