/*
 * Reads private game fields through Harmony field references and tracks which players currently
 * hold the last-stand buffs. Fields answers whether an avatar belongs to this machine, whether it
 * is alive, and whether it is the only living player in the GameDirector list. LastStandState
 * keeps a set that SetBuffed fills. IsBuffed re-checks the level, life and last-standing
 * conditions on every query, and drops the player from the set the first time any check fails.
 * After that, only a new SetBuffed call brings the buffs back.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Landafen.Core;
using Landafen.LastStand;

namespace Landafen.LastStand;

internal static class Fields
{
    /// <summary>
    /// Each reference is resolved by field name once, when the class initializes, and is then read
    /// or written by reference on whatever instance is passed in.
    /// </summary>
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsLocal =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isLocal");

    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsDisabled =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");

    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> DeadSet =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");

    internal static readonly AccessTools.FieldRef<PlayerAvatar, string> PlayerName =
        AccessTools.FieldRefAccess<PlayerAvatar, string>("playerName");

    internal static readonly AccessTools.FieldRef<PlayerAvatar, PlayerTumble> Tumble =
        AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble>("tumble");

    internal static readonly AccessTools.FieldRef<PlayerTumble, PlayerAvatar> TumbleOwner =
        AccessTools.FieldRefAccess<PlayerTumble, PlayerAvatar>("playerAvatar");

    internal static readonly AccessTools.FieldRef<PlayerHealth, int> MaxHealth =
        AccessTools.FieldRefAccess<PlayerHealth, int>("maxHealth");

    internal static readonly AccessTools.FieldRef<PlayerController, int> JumpExtra =
        AccessTools.FieldRefAccess<PlayerController, int>("JumpExtra");

    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> Spawned =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("spawned");

    internal static bool IsMine(PlayerAvatar player)
    {
        if (player == null)
        {
            return false;
        }

        // The isLocal flag is checked first; the PlayerController fallback also accepts the avatar
        // the local controller drives when that flag is not set.
        if (IsLocal(player))
        {
            return true;
        }

        var controller = PlayerController.instance;
        return controller != null && controller.playerAvatarScript == player;
    }

    internal static bool IsAlive(PlayerAvatar player)
    {
        return player != null && !IsDisabled(player) && !DeadSet(player);
    }

    /// <summary>
    /// With no GameDirector every player counts as last standing. Otherwise the player's own state
    /// is not checked, only that no other non-null entry is alive. Example: asked for C with list
    /// [A dead, B alive, C], the loop returns false at B.
    /// </summary>
    internal static bool IsLastStanding(PlayerAvatar player)
    {
        if (GameDirector.instance == null)
        {
            return true;
        }

        foreach (var other in GameDirector.instance.PlayerList)
        {
            if (other == null || other == player)
            {
                continue;
            }

            if (IsAlive(other))
            {
                return false;
            }
        }

        return true;
    }
}

// Who currently has the last-stand buffs.
internal static class LastStandState
{
    private static readonly HashSet<PlayerAvatar> Active = new();

    public static void SetBuffed(PlayerAvatar player)
    {
        if (player == null)
        {
            return;
        }

        // Destroyed avatars compare equal to null in Unity, so they are pruned before each add and
        // the set does not grow across levels.
        Active.RemoveWhere(p => p == null);
        Active.Add(player);
    }

    // The buffs end once the level is over, the player dies, or someone else is alive again.
    public static bool IsBuffed(PlayerAvatar player)
    {
        if (player == null || !Active.Contains(player))
        {
            return false;
        }

        if (SemiFunc.RunIsLevel() && Fields.IsAlive(player) && Fields.IsLastStanding(player))
        {
            return true;
        }

        // The removal sticks: if the player loses last-standing status and regains it, IsBuffed
        // stays false until SetBuffed runs again.
        Active.Remove(player);
        return false;
    }

    public static bool Immune(PlayerAvatar player)
    {
        // Needs both the config toggle and a live buff; since IsBuffed may remove the player,
        // asking this can itself end the buff.
        return Plugin.ImmobilizeImmunity.Value && IsBuffed(player);
    }

    public static bool LocalImmune()
    {
        var controller = PlayerController.instance;
        return controller != null && Immune(controller.playerAvatarScript);
    }
}
