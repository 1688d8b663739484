/*
 * Draws the on-screen Last Stand announcement with IMGUI. Announce stores the player, the time,
 * whether that player is the local one and a display name in static fields, so whichever banner
 * component is drawing picks them up. OnGUI then shows one of two things. For the local player it
 * shows a large title for three seconds plus a pulsing reminder for as long as LastStandState
 * reports the buff. For anyone else it shows a four-second line naming that player. Setting
 * shownFor to null ends the display.
 */
using UnityEngine;

namespace Landafen.LastStand
{
    // Shown on every device when someone becomes the last person standing.
    public class LastStandBanner : MonoBehaviour
    {
        private const float BigSeconds = 3f;
        private const float OtherSeconds = 4f;

        /// <summary>
        /// These fields are static and shared by every banner instance; each Announce call
        /// overwrites the previous announcement.
        /// </summary>
        private static PlayerAvatar shownFor;
        private static float shownAt;
        private static bool isMe;
        private static string playerName;

        private GUIStyle big;
        private GUIStyle small;

        public static void Announce(PlayerAvatar player)
        {
            shownFor = player;
            shownAt = Time.time;
            isMe = Fields.IsMine(player);
            playerName = Fields.PlayerName(player);

            // A null or empty name falls back to "Someone", so the line never starts with a blank.
            if (string.IsNullOrEmpty(playerName))
            {
                playerName = "Someone";
            }
        }

        private void OnGUI()
        {
            if (!Plugin.ShowBanner.Value || shownFor == null)
            {
                return;
            }

            float age = Time.time - shownAt;
            MakeStyles();

            if (isMe)
            {
                // The local banner has no timer; it ends only when the buff does.
                if (!LastStandState.IsBuffed(shownFor))
                {
                    shownFor = null;
                    return;
                }

                // Big for a few seconds, then it stays up in quiet form for as long as
                // the buff lasts.
                if (age < BigSeconds)
                {
                    // Zooms in over the first quarter second: at age 0.125 the scale is 1.5, and
                    // from 0.25 on it is 1.
                    float scale = age < 0.25f
                        ? Mathf.Lerp(2f, 1f, age / 0.25f)
                        : 1f;

                    // Fades over the last 0.6 s: at age 2.7 the alpha is (3 - 2.7) / 0.6 = 0.5,
                    // and it reaches 0 at age 3.
                    float fade = age > BigSeconds - 0.6f ? (BigSeconds - age) / 0.6f : 1f;

                    // The font is a ninth of the screen height times the zoom, for example 120 px
                    // on a 1080-line screen at scale 1.
                    big.fontSize = Mathf.RoundToInt(Screen.height / 9f * scale);
                    Outlined(
                        new Rect(0, Screen.height * 0.18f, Screen.width, Screen.height * 0.2f),
                        "LAST STANDING!", big, new Color(1f, 0.82f, 0.2f, fade));
                }

                Rect reminder = new Rect(0, Screen.height * 0.08f, Screen.width, Screen.height * 0.06f);
                // The reminder's alpha swings between 0.6 and 1.0.
                float pulse = 0.8f + 0.2f * Mathf.Sin(Time.time * 3f);
                bool alone = !SemiFunc.IsMultiplayer();
                Outlined(reminder,
                    alone ? "LAST STANDING" : "LAST STANDING  —  REVIVE YOUR TEAM",
                    small, new Color(1f, 0.82f, 0.2f, pulse));
                return;
            }

            if (age > OtherSeconds)
            {
                shownFor = null;
                return;
            }

            // The other players' line fades over its last 0.8 s, for example to alpha 0.5 at age
            // 3.6.
            float a = age > OtherSeconds - 0.8f ? (OtherSeconds - age) / 0.8f : 1f;
            Outlined(
                new Rect(0, Screen.height * 0.12f, Screen.width, Screen.height * 0.08f),
                playerName.ToUpper() + " IS LAST STANDING!", small, new Color(1f, 0.82f, 0.2f, a));
        }

        /// <summary>
        /// Styles are built once, lazily inside OnGUI, because GUI.skin is only available during
        /// OnGUI. small is copied from big, so both are centered and bold.
        /// </summary>
        private void MakeStyles()
        {
            if (big != null)
            {
                return;
            }

            big = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
            };

            small = new GUIStyle(big)
            {
                fontSize = Mathf.Max(18, Screen.height / 28),
            };
        }

        /// <summary>
        /// Draws the text in black at four 2 px offsets and at (3,3) as an outline and drop shadow,
        /// then draws the colored text on top. The shadow's alpha follows the text's, so both fade
        /// together. The style is left with the last color set.
        /// </summary>
        private static void Outlined(Rect r, string text, GUIStyle style, Color color)
        {
            Color shadow = new Color(0f, 0f, 0f, color.a * 0.85f);
            style.normal.textColor = shadow;
            foreach (Vector2 o in new[] {
                new Vector2(-2, 0), new Vector2(2, 0), new Vector2(0, -2), new Vector2(0, 2),
                new Vector2(3, 3),
            })
            {
                GUI.Label(new Rect(r.x + o.x, r.y + o.y, r.width, r.height), text, style);
            }

            style.normal.textColor = color;
            GUI.Label(r, text, style);
        }
    }
}
