/*
 * Shows an animated banner for one player's last stand. Announce stores the player, start time,
 * whether the player is local and the banner text in static fields. Every banner instance's
 * LateUpdate reads those fields each frame and builds its canvas and text the first time there is
 * something to show. It then derives scale, height and alpha from the unscaled time since the
 * announcement. When LastStandState.IsBuffed turns false it fades the banner out, then clears the
 * player so nothing shows until the next Announce.
 */
using System;
using TMPro;
using UnityEngine;

namespace Landafen.LastStand;

/// <summary>
/// The "LAST STANDING" banner, shown when a player's last stand is announced and kept up while
/// that player stays buffed. It punches in big, holds, then shrinks and moves to the top of the
/// screen. Once the player is no longer buffed it fades out and clears.
/// </summary>
public class LastStandBanner : MonoBehaviour
{
    /// <summary>
    /// The phases chain: the punch ends at 0.18 s, the hold at 1.78 s and the shrink at 2.33 s
    /// after Announce.
    /// </summary>
    private const float PunchTime = 0.18f;  // the hit: 2.4× overshoot settling to 1
    private const float HoldTime = 1.6f;    // let the message land
    private const float ShrinkTime = 0.55f;  // shrink and move up top
    private const float FadeOutTime = 0.35f; // fade once the player is no longer buffed
    private const float BigY = 120f;        // where the hit lands
    private const float TopY = 505f;        // end: out of the way, up top
    private const float SmallScale = 0.3f;  // final scale after the shrink
    /// <summary>
    /// These are static because Announce has no instance; LateUpdate on the banner component picks
    /// them up.
    /// </summary>
    private static PlayerAvatar shownFor;
    private static float shownAt;
    private static bool isMe;
    private static string label;
    private Canvas canvas;
    private TextMeshProUGUI text;
    private float flickerUntil;

    /// <summary>Shows the banner for this player; calling it again restarts the animation.</summary>
    public static void Announce(PlayerAvatar player)
    {
        // A null player is ignored, so any banner already showing stays as it is.
        if (player == null)
        {
            return;
        }
        shownFor = player;
        // Unscaled time keeps the animation running when the game's time scale is slowed or zero.
        shownAt = Time.unscaledTime;
        isMe = Fields.IsMine(player);
        var name = Fields.PlayerName(player);
        if (string.IsNullOrEmpty(name))
        {
            name = "SOMEONE";
        }
        label = isMe ? "LAST STANDING" : name.ToUpperInvariant() + " IS LAST STANDING";
    }

    private void LateUpdate()
    {
        // Nothing is drawn when the config option is off or nothing has been announced.
        var show = Plugin.ShowBanner.Value && shownFor != null;
        // fadeOutAt is set once, on the first frame the player is not buffed, and the fade is
        // timed from there.
        if (show && !LastStandState.IsBuffed(shownFor))
        {
            // no longer buffed: fade out, then clear
            if (fadeOutAt < 0f)
            {
                fadeOutAt = Time.unscaledTime;
            }
            if (Time.unscaledTime - fadeOutAt > FadeOutTime)
            {
                shownFor = null; // nothing is shown until the next announcement
                show = false;
            }
        }
        else
        {
            // Resetting here means a player who is buffed again gets a full-strength banner, and a
            // later fade starts fresh.
            fadeOutAt = -1f;
        }

        if (!show)
        {
            if (text != null)
            {
                text.gameObject.SetActive(false);
            }
            return;
        }
        // The canvas and text are built once, on the first frame there is something to show, and
        // reused after that.
        if (canvas == null)
        {
            canvas = LandafenHud.CreateCanvas("Landafen Last Stand HUD", 500);
            text = LandafenHud.CreateText(canvas, "Last Standing", 150f, Yellow);
        }

        text.gameObject.SetActive(true);
        text.text = label;
        var t = Time.unscaledTime - shownAt;
        float scale;
        float centreY;
        if (t < PunchTime)
        {
            var u = t / PunchTime;
            // Ease-out from 2.4 to 1. Halfway (u = 0.5) gives 1 − 0.25 = 0.75, so the scale is 2.4
            // − 1.4 × 0.75 = 1.35.
            scale = Mathf.Lerp(2.4f, 1f, 1f - (1f - u) * (1f - u));
            centreY = BigY;
        }
        else if (t < PunchTime + HoldTime)
        {
            // The bump lasts the first 0.25 s of the hold. It peaks at v = 0.5 with a scale of
            // 1.08, and the scale stays at 1 after that.
            var v = (t - PunchTime) / 0.25f;
            scale = v < 1f ? 1f + 0.08f * Mathf.Sin(v * Mathf.PI) : 1f; // a small bump, then steady
            centreY = BigY;
        }
        else
        {
            // Smoothstep, clamped so the banner stays small and up top after 2.33 s. At w = 0.5 it
            // gives scale 0.65 and height 312.5.
            var w = Mathf.Clamp01((t - PunchTime - HoldTime) / ShrinkTime);
            var eased = w * w * (3f - 2f * w);
            // shrink and rise out of the way
            scale = Mathf.Lerp(1f, SmallScale, eased);
            centreY = Mathf.Lerp(BigY, TopY, eased);
        }

        text.rectTransform.anchoredPosition = new Vector2(0f, centreY);
        text.transform.localScale = Vector3.one * scale;

        // About a 1.2% chance each frame, checked only while no blink is running.
        if (Time.unscaledTime > flickerUntil && UnityEngine.Random.value < 0.012f)
        {
            flickerUntil = Time.unscaledTime + 0.06f; // occasional dim blink
        }
        // When not blinking, the alpha pulses between 0.8 and 1.0.
        var alpha = Time.unscaledTime < flickerUntil ? 0.55f : 0.9f + 0.1f * Mathf.Sin(Time.unscaledTime * 6f);
        if (fadeOutAt >= 0f) // fading out
        {
            // Scales the alpha down linearly over the fade, so at 0.175 s in the alpha is half.
            alpha *= 1f - Mathf.Clamp01((Time.unscaledTime - fadeOutAt) / FadeOutTime);
        }
        var c = Yellow;
        c.a = alpha;
        text.color = c;
    }

    private float fadeOutAt = -1f;

    private static readonly Color Yellow = new Color(1f, 0.79f, 0.24f);
}
