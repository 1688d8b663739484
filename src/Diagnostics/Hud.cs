/*
 * Shows one notice at a time about a report: its title and where the report was saved, or that it
 * couldn't be. ShowReport only records the notice; Tick, run every frame, builds the canvas the
 * first time a notice is due, shows the notice from its delay on and hides it when its time is up.
 * A newer notice replaces an older one. Times are unscaled, so a paused game doesn't hold a notice
 * on screen.
 */
using TMPro;
using UnityEngine;

namespace Landafen.Diagnostics;

internal static class Hud
{
    private static Canvas canvas;

    private static TextMeshProUGUI notice;

    private static string text;

    private static float showAt;

    private static float hideAt;

    // For example ShowReport("Your last game crashed", "crash_<time>.txt", 6f, 15f) at 2 s shows
    // the notice from 8 s to 23 s. A null file name means the report couldn't be saved.
    internal static void ShowReport(string title, string fileName, float delay, float seconds)
    {
        text = title + "\n" + (fileName != null
            ? "Report saved: BepInEx\\Landafen\\reports\\" + fileName
            : "The report couldn't be saved (see the log)");
        showAt = Time.unscaledTime + delay;
        hideAt = showAt + seconds;
    }

    internal static void Tick()
    {
        bool show = text != null && Time.unscaledTime >= showAt && Time.unscaledTime < hideAt;
        if (notice == null)
        {
            // Built only once a notice is due, and kept afterwards.
            if (!show) return;
            canvas = LandafenHud.CreateCanvas("Landafen Diagnostics HUD", 500);
            notice = LandafenHud.CreateText(canvas, "Report Notice", 28f, new Color(1f, 0.55f, 0.35f));
            // Anchored halfway across and 80% up from the bottom edge, above the game's own
            // messages in the middle of the screen.
            notice.rectTransform.anchorMin = notice.rectTransform.anchorMax = new Vector2(0.5f, 0.8f);
            notice.rectTransform.anchoredPosition = Vector2.zero;
        }

        notice.gameObject.SetActive(show);
        // Assigns only on change, so the text isn't laid out again every frame.
        if (show && notice.text != text) notice.text = text;
    }
}
