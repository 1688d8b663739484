/*
 * The arena modes' screen text, on one canvas built the first time something is shown. Status is
 * the caption the running mode sets every frame (shown while set, hidden when null), and
 * ShowRules puts up a two-line banner that hides itself after a few seconds.
 */
using System.Collections;
using TMPro;
using UnityEngine;

namespace Landafen.ArenaModes;

internal static class ModeHud
{
    /// <summary>How long a banner stays up, in real seconds.</summary>
    private const float RulesSeconds = 6f;

    private static Canvas canvas;
    private static TextMeshProUGUI caption;
    private static TextMeshProUGUI rulesTitle;
    private static TextMeshProUGUI rulesBody;
    private static string status;
    /// <summary>
    /// Counts banners, so only the timer of the latest one hides it.
    /// </summary>
    private static int shown;

    /// <summary>
    /// Rich text; the caption is only rewritten when the text changes.
    /// </summary>
    internal static string Status
    {
        get => status;
        set
        {
            if (value == status) return;
            status = value;
            if (value == null && canvas == null) return;
            Build();
            caption.gameObject.SetActive(value != null);
            if (value != null) caption.text = value;
        }
    }

    internal static void ShowRules(string title, string body)
    {
        Build();
        rulesTitle.text = title;
        rulesBody.text = body;
        rulesTitle.gameObject.SetActive(true);
        rulesBody.gameObject.SetActive(!string.IsNullOrEmpty(body));
        LandafenPlugin.Instance.StartCoroutine(HideRules(++shown));
    }

    private static IEnumerator HideRules(int banner)
    {
        yield return new WaitForSecondsRealtime(RulesSeconds);
        if (banner != shown || canvas == null) yield break;
        rulesTitle.gameObject.SetActive(false);
        rulesBody.gameObject.SetActive(false);
    }

    private static void Build()
    {
        if (canvas != null) return;
        canvas = LandafenHud.CreateCanvas("Landafen Arena Modes HUD", 460);
        caption = Place(LandafenHud.CreateText(canvas, "Mode Status", 44f, Color.white), 0.82f);
        rulesTitle = Place(LandafenHud.CreateText(canvas, "Rules Title", 72f, new Color(1f, 0.55f, 0.1f)), 0.62f);
        rulesBody = Place(LandafenHud.CreateText(canvas, "Rules Body", 36f, Color.white), 0.48f);
        caption.gameObject.SetActive(false);
        rulesTitle.gameObject.SetActive(false);
        rulesBody.gameObject.SetActive(false);
    }

    // Centred across, at the given height of the screen.
    private static TextMeshProUGUI Place(TextMeshProUGUI text, float height)
    {
        var rect = text.rectTransform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, height);
        rect.anchoredPosition = Vector2.zero;
        return text;
    }
}
