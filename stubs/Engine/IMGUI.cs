/*
 * Stand-in for the game engine's immediate-mode GUI and screen: Screen size and mode, Rect,
 * GUIStyle with its text colour, GUI.skin and GUI.Label, which keeps every label drawn in the
 * current frame (text, place and colour) for the driver to read.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static FullScreenMode fullScreenMode => FullScreenMode.Windowed;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor;
        }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; } = new();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new();
    }

    public static class GUI
    {
        internal static readonly List<(Rect rect, string text, Color color)> labels = new();

        // Labels last one frame: the list starts empty at every frame.
        static GUI() => EngineLoop.FrameStarted += labels.Clear;

        public static GUISkin skin { get; } = new();
        public static void Label(Rect position, string text, GUIStyle style) => labels.Add((position, text, style.normal.textColor));
    }
}
