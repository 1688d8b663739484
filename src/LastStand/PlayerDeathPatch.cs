/*
 * Intercepts PlayerAvatar.PlayerDeath with a Harmony prefix. When this machine's player is the
 * last one alive and still has revives left this level, the death is skipped and the player is
 * revived instead. ShouldSave checks config, run state, ownership, the per-level count and
 * last-standing status, in that order. Save then spends a use, grants invincibility, marks the
 * buffs, shows effects and sends the revive over the network. A coroutine heals the player one
 * frame later. Use counts are keyed by avatar instance ID and cleared whenever the LevelGenerator
 * instance changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Landafen.Core;
using Landafen.LastStand;

namespace Landafen.LastStand;

// Revives per level, so a fresh level gets a fresh count.
[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeath))]
internal static class PlayerDeathPatch
{
    private static readonly Dictionary<int, int> UsesThisLevel = new();
    private static int levelId;

    /// <summary>
    /// Returning false makes Harmony skip the original PlayerDeath; returning true lets it run.
    /// </summary>
    private static bool Prefix(PlayerAvatar __instance)
    {
        try
        {
            if (!ShouldSave(__instance))
            {
                return true;
            }

            Save(__instance);
            return false;
        }
        catch (Exception e)
        {
            // If this throws, let the death happen rather than leave the player stuck.
            Plugin.Log.LogError($"Last Stand failed, letting the death happen: {e}");
            return true;
        }
    }

    private static bool ShouldSave(PlayerAvatar player)
    {
        if (!Plugin.Enabled.Value || player == null)
        {
            return false;
        }

        // Only during a level, so the lobby and shop can never trigger revives.
        if (!SemiFunc.RunIsLevel())
        {
            return false;
        }

        // Each machine decides only for its own player, and an avatar already marked dead is not
        // saved.
        if (!Fields.IsMine(player) || Fields.DeadSet(player))
        {
            return false;
        }

        // Runs before the count is read, so a count left over from the previous level is never
        // compared.
        ResetIfNewLevel();

        // A missing entry leaves uses at 0. With UsesPerLevel at 1, the first death passes (0 < 1)
        // and the second is refused (1 >= 1).
        UsesThisLevel.TryGetValue(player.GetInstanceID(), out var uses);
        if (uses >= Plugin.UsesPerLevel.Value)
        {
            return false;
        }

        return Fields.IsLastStanding(player);
    }

    private static void ResetIfNewLevel()
    {
        // The LevelGenerator object's instance ID marks the level, and 0 is used when there is
        // none, so switching between those states also clears the counts.
        var level = LevelGenerator.Instance != null ? LevelGenerator.Instance.GetInstanceID() : 0;
        if (level == levelId)
        {
            return;
        }

        levelId = level;
        UsesThisLevel.Clear();
    }

    // Runs instead of the real PlayerDeath.
    private static void Save(PlayerAvatar player)
    {
        var id = player.GetInstanceID();
        // The use is counted before anything else in Save runs. If a later step throws, the revive
        // is still spent and Prefix lets the death happen.
        UsesThisLevel[id] = (UsesThisLevel.TryGetValue(id, out var uses) ? uses : 0) + 1;

        var seconds = Plugin.InvincibleSeconds.Value;

        player.playerHealth.InvincibleSet(seconds);

        LastStandState.SetBuffed(player);

        // Healing waits a frame.
        Plugin.Instance.StartCoroutine(AfterSave(player));

        if (Plugin.PlayVoiceLine.Value)
        {
            var line = Plugin.RandomLine();
            if (line != null)
            {
                player.ChatMessageSend(line);
            }
        }

        LastStandEffects.Show(player, seconds);

        LastStandNetwork.SendRevive(player, seconds);

        Plugin.Log.LogInfo("Last Stand! The last player standing was revived.");
    }

    private static IEnumerator AfterSave(PlayerAvatar player)
    {
        yield return null;

        if (player == null || player.playerHealth == null)
        {
            yield break;
        }

        var max = Fields.MaxHealth(player.playerHealth);
        // Example: maxHealth 100 at 50 percent heals 50; maxHealth 1 at 1 percent rounds to 0, and
        // Mathf.Max raises it to 1.
        var health = Mathf.Max(1, Mathf.RoundToInt(max * Plugin.ReviveHealthPercent.Value / 100f));
        player.playerHealth.Heal(health, true);

        if (Plugin.ImmobilizeImmunity.Value)
        {
            var tumble = Fields.Tumble(player);
            if (tumble != null)
            {
                tumble.TumbleRequest(false, false);
            }
        }
    }
}
