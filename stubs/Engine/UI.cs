/*
 * Stand-in for the engine's UI canvas (Canvas, UnityEngine.UI.CanvasScaler, UnityEngine.UI.Image)
 * and for TextMeshPro (TMPro): components that only hold the values set on them, which is what the
 * tests read. A text's preferred size is half its font size per visible character of its longest
 * line wide, and its font size per line high.
 */
using UnityEngine;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800, 600);
        public float matchWidthOrHeight { get; set; }
    }

    public class Image : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Truncate = 3 }

    public class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool raycastTarget { get; set; } = true;
        public bool richText { get; set; } = true;
        public float characterSpacing { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>
        /// Unlike TextMeshPro, which measures with the font's glyph metrics, this is a rough
        /// estimate. Tags are stripped even when richText is off. For example,
        /// "&lt;b&gt;Hi&lt;/b&gt;\nabc" at size 36 gives 3 × 36 × 0.5 = 54 wide and 2 × 36 = 72
        /// high.
        /// </summary>
        public Vector2 GetPreferredValues(string text)
        {
            string[] lines = System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "").Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = System.Math.Max(longest, line.Length);
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
