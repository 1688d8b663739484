using System;
using HarmonyLib;
using UnityEngine;

namespace Landafen.LastStand
{
    // The visible part of the revive: the game's revive effect, a bubble that runs the
    // same length as the grace time, and the banner.
    internal static class LastStandEffects
    {
        /// <summary>
        /// invincible is the shield length in seconds. If the revive effect fails, the error is
        /// logged and the shield and banner are still shown.
        /// </summary>
        public static void Show(PlayerAvatar player, float invincible)
        {
            if (player == null)
            {
                return;
            }

            if (Plugin.PlayReviveEffect.Value && player.playerReviveEffects != null)
            {
                try
                {
                    player.playerReviveEffects.Trigger();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Revive effect failed: " + e.Message);
                }
            }

            LastStandShield.Attach(player, invincible);
            LastStandBanner.Announce(player);
        }
    }
}
