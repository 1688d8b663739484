/*
 * Each LateUpdate asks LobbyInfoOverlay for the info text and SessionLog for a current marker
 * note, and builds the canvas only the first time either has something to show. It then shows or
 * hides the panel and the note. The panel is sized to its text and pinned to the configured corner
 * on every frame it is visible. If building the text ever throws, the box is switched off for the
 * rest of the session while marker notes keep working.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Landafen.OpenLobby;

/// <summary>A small always-on UI root on its own canvas, for the info box and log notes.</summary>
internal sealed class OpenLobbyHud : MonoBehaviour
{
    /// <summary>
    /// Margin also serves as the info text's font size in Build. HudTopFraction times 1080 gives
    /// 183.6 design units.
    /// </summary>
    const float Margin = 24f, Padding = 14f,
        // Below the game's level name and region, as a fraction of the 1080 design height.
        HudTopFraction = 183.6f / 1080f;

    Canvas? canvas;
    RectTransform? panel;
    TextMeshProUGUI? info;
    TextMeshProUGUI? toast;
    /// <summary>
    /// Set on the first text error and never cleared.
    /// </summary>
    bool infoBroken;

    void LateUpdate()
    {
        string? text = null;
        if (!infoBroken)
        {
            try { text = LobbyInfoOverlay.BuildText(); }
            catch (Exception e)
            {
                infoBroken = true; // don't spam the log every frame
                Plugin.Log.LogError($"Lobby info error (box hidden for this session): {e}");
            }
        }
        // Uses unscaled time, so pausing or changing the time scale doesn't stretch the
        // three-second note.
        bool showToast = SessionLog.Toast != null && Time.unscaledTime <= SessionLog.ToastUntil;

        if (canvas == null)
        {
            // Once built, the canvas stays even when nothing is shown later.
            if (text == null && !showToast) return; // nothing to show; don't build UI for nothing
            Build();
        }

        // Null text, whether from BuildText or because infoBroken is set, hides the panel.
        panel!.gameObject.SetActive(text != null);
        if (text != null)
        {
            // Assigns only on change, so the text isn't marked dirty and laid out again every
            // frame.
            if (info!.text != text) info.text = text;
            // Running every visible frame also means a change to the Corner setting takes effect
            // immediately.
            PlacePanel(); // the box resizes to its text, so pin it on every change
        }

        toast!.gameObject.SetActive(showToast);
        // Build always creates the note together with the canvas, so it exists here.
        if (showToast && toast!.text != SessionLog.Toast) toast.text = SessionLog.Toast;
    }

    void Build()
    {
        canvas = LandafenHud.CreateCanvas("Landafen Open Lobby HUD", 400);

        // 400 keeps it behind the game's own UI.
        var panelObj = new GameObject("Lobby Info", typeof(RectTransform));
        panelObj.transform.SetParent(canvas!.transform, false);
        panel = (RectTransform)panelObj.transform;
        var background = panelObj.AddComponent<Image>();
        background.color = new Color(0f, 0f, 0f, 0.62f);
        // The box doesn't catch mouse clicks meant for UI under it.
        background.raycastTarget = false;

        info = LandafenHud.CreateText(canvas, "Lobby Info Text", Margin, Color.white);
        info.transform.SetParent(panel, false);
        info.richText = true;
        info.alignment = TextAlignmentOptions.TopLeft;
        info.characterSpacing = 1f; // space out the letters so it reads like the game's menu text
        info.outlineWidth = 0.12f;  // and a little outline so it's legible over bright pipes
        var textRect = info.rectTransform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        // Insets the text by Padding (14 units) on every side.
        textRect.offsetMin = new Vector2(Padding, Padding);
        textRect.offsetMax = new Vector2(-Padding, -Padding);

        toast = LandafenHud.CreateText(canvas, "Marker Note", 26f, new Color(1f, 0.85f, 0.3f));
        var toastRect = toast.rectTransform;
        // Anchored halfway across and 18% up from the bottom edge.
        toastRect.anchorMin = toastRect.anchorMax = new Vector2(0.5f, 0.18f); // centered, low on the screen
        toastRect.anchoredPosition = Vector2.zero;
    }

    void PlacePanel()
    {
        // Measures the text without a width limit; the panel adds 14 on each side, so 200×80 text
        // gives a 228×108 panel.
        var textSize = info!.GetPreferredValues(info.text);
        panel!.sizeDelta = new Vector2(textSize.x + 2 * Padding, textSize.y + 2 * Padding);

        // Everywhere but the lobby menu, drop below the game's level name + region (see HudTopFraction).
        float topHud = SemiFunc.RunIsLobbyMenu() ? Margin : Mathf.Max(Margin, HudTopFraction * 1080f);
        switch (Plugin.LobbyInfoCorner.Value)
        {
            case InfoCorner.TopRight: Anchor(new Vector2(1, 1), new Vector2(-Margin, -Margin)); break;
            case InfoCorner.BottomLeft: Anchor(new Vector2(0, 0), new Vector2(Margin, Margin)); break;
            case InfoCorner.BottomRight: Anchor(new Vector2(1, 0), new Vector2(-Margin, Margin)); break;
            // Covers TopLeft and any other value. Only this corner uses topHud; the other three
            // always sit Margin from their edges.
            default: Anchor(new Vector2(0, 1), new Vector2(Margin, -topHud)); break;
        }
    }

    /// <summary>
    /// Setting the pivot to the anchor makes the offset measure from the panel's own matching
    /// corner, so BottomRight with (-24, 24) puts its bottom-right corner 24 units in from the
    /// right and bottom edges.
    /// </summary>
    void Anchor(Vector2 corner, Vector2 offset)
    {
        panel!.anchorMin = panel.anchorMax = corner;
        panel.pivot = corner;
        panel.anchoredPosition = offset;
    }
}
