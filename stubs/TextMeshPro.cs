// Stand-in for TextMeshPro (TMPro): a text component holding its text, font and look; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// Derives straight from MonoBehaviour here; in TextMeshPro it is a UGUI MaskableGraphic.
    /// </summary>
    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public bool raycastTarget { get; set; } = true;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        public float fontSize { get; set; }
        public Color color { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_FontAsset : Object
    {
    }

    public enum TextAlignmentOptions
    {
        Center,
    }

    public enum TextWrappingModes
    {
        Normal,
    }
}
