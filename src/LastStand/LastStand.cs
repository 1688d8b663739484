/*
 * Ties the Last Stand pieces together through one shared set of buffed avatars. The watcher polls
 * the local avatar and, on the transition to last alive, adds it to the set, announces it, sends a
 * Photon event and posts a chat line; remote clients add the sender's avatar when the event
 * arrives. LastStandBuffs and the Harmony prefixes only read the set, through IsBuffed, Immune and
 * LocalImmune. IsBuffed drops an entry as soon as its player stops being alive and alone in a
 * level, which ends every buff without an explicit turn-off message.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Landafen.LastStand;

/// <summary>
/// Core state and watchers for Last Stand.
///
/// Each player decides for themselves whether they are the last one alive. Other people in a
/// multiplayer game are told when you switch to the buffed state, so they can see it too.
/// </summary>
internal static class LastStandState
{
    /// <summary>
    /// Holds both the local avatar and avatars announced by other clients; an entry only counts
    /// after IsBuffed revalidates it.
    /// </summary>
    private static readonly HashSet<PlayerAvatar> Active = new HashSet<PlayerAvatar>();

    public static void SetBuffed(PlayerAvatar player)
    {
        if (player == null)
            return;

        // Prune destroyed avatars first, then add this one.
        Active.RemoveWhere(p => p == null);
        Active.Add(player);
    }

    // A player stays buffed only while in a level, alive and the last one standing;
    // otherwise the entry is dropped.
    public static bool IsBuffed(PlayerAvatar player)
    {
        if (player == null || !Active.Contains(player))
            return false;
        // Example: once a teammate is revived, IsLastStanding turns false, the entry is removed
        // below, and later calls return false at the Contains check. On a receiving client these
        // checks run against that client's own player list.
        if (SemiFunc.RunIsLevel() && Fields.IsAlive(player) && Fields.IsLastStanding(player))
            return true;
        Active.Remove(player);
        return false;
    }

    public static bool Immune(PlayerAvatar player)
    {
        // Returns false for every player while the setting is off, which lets all blocking
        // prefixes run the original methods.
        return Plugin.ImmobilizeImmunity.Value && IsBuffed(player);
    }

    // Immunity of the local player's avatar, used by patches on PlayerController.
    public static bool LocalImmune()
    {
        PlayerController controller = PlayerController.instance;
        return controller != null && Immune(controller.playerAvatarScript);
    }
}

/// <summary>
/// Checks a few times a second whether the local player just became the last one alive.
///
/// Only runs inside a generated level while the game is playing, and only after the level has
/// settled for a short while. The local avatar also has to have finished spawning and be alive.
/// </summary>
public class LastStandWatcher : MonoBehaviour
{
    private const float SettleSeconds = 1.5f;
    /// <summary>
    /// At 0.2 s and 60 frames per second, the check runs about every 12 frames.
    /// </summary>
    private const float CheckEvery = 0.2f;

    /// <summary>
    /// Instance ID of the last LevelGenerator that settled; a different generator means a new level
    /// and starts the settle delay again.
    /// </summary>
    private int settledLevel;
    private float settleTimer;
    private float checkTimer;

    private void Update()
    {
        if (!Plugin.Enabled.Value)
            return;
        LevelGenerator generator = LevelGenerator.Instance;
        if (!SemiFunc.RunIsLevel() || generator == null || !generator.Generated ||
            GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main)
        {
            // Only zeroed while the guard above fails, so the 1.5 s delay counts from when these
            // conditions first hold.
            settleTimer = 0f;
            return;
        }

        if (settledLevel != generator.GetInstanceID())
        {
            settleTimer += Time.deltaTime;
            if (settleTimer < SettleSeconds)
                return;
            settledLevel = generator.GetInstanceID();
        }

        checkTimer -= Time.deltaTime;
        if (checkTimer > 0f)
            return;
        checkTimer = CheckEvery;

        PlayerController controller = PlayerController.instance;
        PlayerAvatar player = controller != null ? controller.playerAvatarScript : null;
        if (player == null || !Fields.Spawned(player) || !Fields.IsAlive(player))
            return;
        // An avatar already in the set is skipped, so the announcement, event and chat line happen
        // once per transition. After IsBuffed drops the entry, becoming last alive again fires
        // them again.
        if (!Fields.IsLastStanding(player) || LastStandState.IsBuffed(player))
            return;

        LastStandState.SetBuffed(player);
        LastStandBanner.Announce(player);
        // Sends only in multiplayer. The local set was updated just above because the event goes
        // to other clients only.
        LastStandNetwork.SendActive(player);
        if (Plugin.PlayVoiceLine.Value)
        {
            string line = Plugin.RandomLine();
            if (line != null)
                player.ChatMessageSend(line, null);
        }
        Plugin.Log.LogInfo("Last Stand active: you are the only one alive.");
    }
}

/// <summary>
/// Applies the gameplay buffs to the local player while Last Stand is active and restores
/// the base values afterwards.
/// </summary>
public class LastStandBuffs : MonoBehaviour
{
    /// <summary>
    /// The avatar whose base values are saved below; null means nothing is currently modified.
    /// </summary>
    private PlayerAvatar applied;
    /// <summary>
    /// The controller whose jump values hold the boost; Restore writes them back while it remains.
    /// </summary>
    private PlayerController appliedController;
    private float baseJumpForce;
    private float baseGrabRange;
    private float baseThrow;
    private int baseJumpExtra;
    /// <summary>
    /// A value of -1 marks that no earlier energy reading exists, so the first LateUpdate only
    /// records a baseline.
    /// </summary>
    private float lastEnergy = -1f;

    private void Update()
    {
        PlayerController controller = PlayerController.instance;
        PlayerAvatar player = controller != null ? controller.playerAvatarScript : null;
        bool active = player != null && LastStandState.IsBuffed(player) && !Fields.DeadSet(player);

        // If the local avatar changes while the buff is active, the old avatar is restored first,
        // leaving applied null so the base values are read again for the new one.
        if (!active || player != applied)
            Restore();
        if (!active)
            return;

        PhysGrabber grabber = player.physGrabber;

        if (applied == null)
        {
            applied = player;
            appliedController = controller;
            // Bases are captured only while applied is null, so later frames never multiply
            // already boosted values again. Example: a JumpForce of 10 with the default 1.5
            // becomes 15 and is restored to 10.
            baseJumpForce = controller.JumpForce;
            baseJumpExtra = Fields.JumpExtra(controller);

            // Jump height's base may be intentionally different between levels, so keep
            // whatever was there instead of writing a literal.
            controller.JumpForce = baseJumpForce * Plugin.JumpMultiplier.Value;

            // Extra mid-air jumps on top of whatever the controller already had.
            Fields.JumpExtra(controller) = baseJumpExtra + Plugin.ExtraJumps.Value;

            if (grabber != null)
            {
                baseGrabRange = grabber.grabRange;
                baseThrow = grabber.throwStrength;
                grabber.grabRange = baseGrabRange * Plugin.RangeMultiplier.Value;
                grabber.throwStrength = baseThrow * Plugin.ThrowMultiplier.Value;
            }
        }

        // Refreshed every frame; OverrideSpeed lapses after 0.25s anyway.
        controller.OverrideSpeed(Plugin.SpeedMultiplier.Value, 0.25f, 0f);
        if (grabber != null)
            grabber.OverrideGrabStrength(grabber.grabStrength * Plugin.StrengthMultiplier.Value, 0.25f);
    }

    // Changes EnergyCurrent after Update has already subtracted this frame's drain or added its
    // refill, so the extra amount is applied in this frame's direction against last frame's value.
    // Clamped to EnergyStart, which is what the game already caps it at.
    private void LateUpdate()
    {
        PlayerController controller = PlayerController.instance;
        if (controller == null || applied == null || controller.playerAvatarScript != applied)
        {
            lastEnergy = -1f;
            return;
        }

        float current = controller.EnergyCurrent;
        if (lastEnergy >= 0f)
        {
            // Example: last 40, now 39, with drain 0.75 gives 39.25; last 40, now 41, with regen
            // 1.5 gives 41.5. The adjusted value becomes lastEnergy, so the next frame's change is
            // measured from it.
            float change = current - lastEnergy;
            if (Mathf.Abs(change) < 15f)
            {
                // Large jumps are left alone; only the per-frame drain or refill is scaled.
                if (change > 0f)
                    current = lastEnergy + change * Plugin.StaminaRegenMultiplier.Value;
                else if (change < 0f)
                    current = lastEnergy + change * Plugin.StaminaDrainMultiplier.Value;

                current = Mathf.Clamp(current, 0f, controller.EnergyStart);
                controller.EnergyCurrent = current;
            }
        }
        lastEnergy = current;
    }

    private void Restore()
    {
        // Compared as a reference, so the boost is still taken back after the buffed avatar is
        // destroyed.
        if ((object)applied == null)
            return;

        PlayerController controller = PlayerController.instance;
        // Bases are written back only while the boosted controller is still the current one, even
        // when it now drives another avatar; otherwise they are discarded when applied is cleared.
        if (controller != null && controller == appliedController)
        {
            controller.JumpForce = baseJumpForce;
            Fields.JumpExtra(controller) = baseJumpExtra;
            if (applied.physGrabber != null)
            {
                applied.physGrabber.grabRange = baseGrabRange;
                applied.physGrabber.throwStrength = baseThrow;
            }
        }
        applied = null;
    }
}

// --- Immobilization immunity -------------------------------------------------

/// <summary>
/// Blocks the start of a tumble for an immune player. Requests that stop a tumble, and tumbles
/// the player starts themselves, are let through.
/// </summary>
[HarmonyPatch(typeof(PlayerTumble), "TumbleRequest")]
static class BlockTumbleRequest
{
    static bool Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
    {
        // A Harmony prefix that returns false skips the original method. This one lets the call
        // through when it ends a tumble, when it comes from player input, or when the owner is not
        // immune; a null owner is never immune.
        return !_isTumbling || _playerInput || !LastStandState.Immune(Fields.TumbleOwner(__instance));
    }
}

/// <summary>
/// TumbleSet is the other way a tumble starts; it is blocked the same way.
/// </summary>
[HarmonyPatch(typeof(PlayerTumble), "TumbleSet")]
static class BlockTumbleSet
{
    static bool Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
    {
        return !_isTumbling || _playerInput || !LastStandState.Immune(Fields.TumbleOwner(__instance));
    }
}

/// <summary>
/// TumbleOverride holds a tumble open externally; switching it on is blocked.
/// </summary>
[HarmonyPatch(typeof(PlayerTumble), "TumbleOverride")]
static class BlockTumbleOverride
{
    static bool Prefix(PlayerTumble __instance, bool _active)
    {
        // Switching the override off always passes, so an immune player can still be released.
        return !_active || !LastStandState.Immune(Fields.TumbleOwner(__instance));
    }
}

/// <summary>
/// TumbleForce, TumbleTorque, TumbleStunTime, TumbleOverrideTime and DisableCustomGravity change
/// the tumble physics; they are skipped entirely for an immune player.
/// </summary>
[HarmonyPatch]
static class BlockTumbleMisc
{
    static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (string name in new[]
                 {
                         "TumbleForce", "TumbleTorque", "TumbleStunTime", "TumbleOverrideTime",
                         "DisableCustomGravity"
                 })
        {
            System.Reflection.MethodInfo method =
                    AccessTools.Method(typeof(PlayerTumble), name);
            // Names that PlayerTumble lacks are skipped rather than handed to Harmony.
            if (method != null)
                yield return method;
        }
    }

    static bool Prefix(PlayerTumble __instance)
    {
        // While the owner is immune, these methods are skipped whatever their arguments.
        return !LastStandState.Immune(Fields.TumbleOwner(__instance));
    }
}

/// <summary>
/// AntiGravity, MoveForce and InputDisable are how the game changes the local controller's
/// gravity, pushes the player around and stops them from moving.
/// </summary>
[HarmonyPatch]
static class BlockControllerEffects
{
    static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (string name in new[] { "AntiGravity", "MoveForce", "InputDisable" })
        {
            System.Reflection.MethodInfo method =
                    AccessTools.Method(typeof(PlayerController), name);
            if (method != null)
                yield return method;
        }
    }

    static bool Prefix()
    {
        // Checks the avatar of PlayerController.instance rather than the patched instance.
        return !LastStandState.LocalImmune();
    }
}

/// <summary>
/// Slowing effects reach OverrideSpeed as a multiplier under 1.
/// </summary>
[HarmonyPatch(typeof(PlayerController), "OverrideSpeed")]
static class BlockSlow
{
    static bool Prefix(float _speedMulti)
    {
        // Example: a multiplier of 0.5 is blocked while immune, but the buff's own call with 1 or
        // more, and any call when not immune, run normally.
        return !(_speedMulti < 1f) || !LastStandState.LocalImmune();
    }
}

// --- Networking so other people in the game see who is last standing ----------

internal static class LastStandNetwork
{
    // Event payload: the avatar's PhotonView ID, then a float the receiver ignores.
    private const byte EventCode = 173;

    public static void Register()
    {
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    }

    public static void SendActive(PlayerAvatar player)
    {
        // In singleplayer nothing is sent, because the local set already holds the player.
        if (!SemiFunc.IsMultiplayer() || player.photonView == null)
            return;
        // With Others as receivers the sender never handles its own event; SendReliable has Photon
        // resend it if it is lost.
        PhotonNetwork.RaiseEvent(EventCode, new object[] { player.photonView.ViewID, 0f },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    private static void OnEvent(EventData e)
    {
        // Every Photon event reaches this handler, so all other codes are ignored.
        if (e.Code != EventCode)
            return;
        try
        {
            // A payload of the wrong shape throws on the cast or index and is logged as a warning
            // by the catch below instead of escaping the event handler.
            object[] data = (object[])e.CustomData;
            PhotonView view = PhotonView.Find((int)data[0]);
            PlayerAvatar player = view != null ? view.GetComponent<PlayerAvatar>() : null;
            if (player == null)
                return;
            // The sender's avatar is marked as last standing here too, so it is shown to everyone.
            LastStandState.SetBuffed(player);
            LastStandBanner.Announce(player);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Bad Last Stand message: " + ex.Message);
        }
    }
}
