/*
 * Builds on-screen overlay text in the game's own look. GameFont finds a font once and caches it,
 * CreateCanvas makes an overlay canvas that persists across scenes, and CreateText adds a centred,
 * outlined label to a canvas it is given. Every text made this way shares the one cached font.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Landafen;

internal static class LandafenHud
{
    /// <summary>
    /// Cached after the first lookup that finds something; if every fallback returns null, the
    /// lookup runs again on the next call.
    /// </summary>
    static TMP_FontAsset font;

    public static TMP_FontAsset GameFont()
    {
        if (font != null) return font;

        // Prefers any loaded font asset whose name contains "Teko", ignoring case;
        // FindObjectsOfTypeAll also returns assets that no scene object is using.
        font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
            .FirstOrDefault(f => f != null && f.name.IndexOf("Teko", System.StringComparison.OrdinalIgnoreCase) >= 0);

        if (font == null)
        {
            // Fallbacks: the font of any live TextMeshProUGUI, and after that TMP's default font
            // asset.
            var any = Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None)
                .FirstOrDefault(t => t != null && t.font != null);
            font = any != null ? any.font : TMP_Settings.defaultFontAsset;
        }
        return font;
    }

    public static Canvas CreateCanvas(string name, int sortingOrder)
    {
        var go = new GameObject(name);
        // Kept across scene loads, so the caller owns destroying it.
        Object.DontDestroyOnLoad(go);

        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = sortingOrder;

        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Layout is in 1920x1080 units, scaled by an even blend of width and height, so at
        // 3840x2160 everything is drawn twice as large.
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;

        return canvas;
    }

    public static TextMeshProUGUI CreateText(Canvas canvas, string name, float fontSize, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(canvas.transform, false);

        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        // A wide fixed box centred on the canvas; with NoWrap and Overflow below, longer text
        // spills past the box instead of wrapping or being cut off.
        rt.sizeDelta = new Vector2(1800f, 220f);

        var text = go.AddComponent<TextMeshProUGUI>();
        text.font = GameFont();
        text.fontSize = fontSize;
        text.color = color;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;

        // Lets clicks pass through the text to UI underneath.
        text.raycastTarget = false;
        text.characterSpacing = 6f;
        text.outlineWidth = 0.22f;
        text.outlineColor = new Color32(10, 8, 6, 230);

        return text;
    }
}
