/*
 * Implements the Last Stand buff for the last living player: detecting it at round start, boosting
 * the local player, blocking knockdowns and control effects while immune, reducing damage and
 * sharing the state over Photon. LastStandRoundStart waits for a generated level in the main state
 * and a spawned, living local avatar. After a settle delay it checks once per level and, if the
 * player is alone, grants and broadcasts the buff. LastStandBuffs applies and restores the local
 * multipliers while LastStandState reports the buff. The Harmony prefixes consult LastStandState
 * before PlayerTumble, PlayerController and PlayerHealth calls run.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Landafen.LastStand
{
    // Grants the buff at round start when the local player is already the only one alive.
    public class LastStandRoundStart : MonoBehaviour
    {
        /// <summary>
        /// The conditions must hold this many seconds in a row before the check runs; any failed
        /// condition resets the count to 0.
        /// </summary>
        private const float SettleSeconds = 1.5f;

        /// <summary>
        /// Instance ID of the LevelGenerator already handled, so each level is checked at most
        /// once.
        /// </summary>
        private int handledLevel;
        private float readyFor;

        private void Update()
        {
            if (!Plugin.Enabled.Value || !Plugin.RoundStartWhenAlone.Value)
            {
                readyFor = 0f;
                return;
            }

            LevelGenerator level = LevelGenerator.Instance;
            if (!SemiFunc.RunIsLevel() || level == null || !level.Generated)
            {
                readyFor = 0f;
                return;
            }
            // Returns without resetting readyFor, so a handled level neither counts time nor
            // retries.
            if (level.GetInstanceID() == handledLevel)
            {
                return;
            }
            if (GameDirector.instance == null ||
                GameDirector.instance.currentState != GameDirector.gameState.Main)
            {
                readyFor = 0f;
                return;
            }

            PlayerController controller = PlayerController.instance;
            PlayerAvatar avatar = controller != null ? controller.playerAvatarScript : null;
            if (avatar == null || !Fields.Spawned(avatar) || !Fields.IsAlive(avatar))
            {
                readyFor = 0f;
                return;
            }

            // Example: at 60 fps about 90 qualifying frames in a row are needed to reach 1.5 s.
            readyFor += Time.deltaTime;
            if (readyFor < SettleSeconds)
            {
                return;
            }

            // The level is marked handled before the alone check, so a player who is not alone at
            // this moment is not buffed by this component later in the same level.
            handledLevel = level.GetInstanceID();
            readyFor = 0f;

            if (!Fields.IsLastStanding(avatar))
            {
                return;
            }

            LastStandState.SetBuffed(avatar);
            LastStandBanner.Announce(avatar);
            // An invincibility of 0 tells other clients to show only the banner, with no revive
            // effect or shield.
            LastStandNetwork.SendRevive(avatar, 0f);
            Plugin.Log.LogInfo("Last Stand active from round start (you are the only one alive).");
        }
    }

    /// <summary>
    /// Applies the local player's buffs while LastStandState reports them and the player is not
    /// dead. Jump force, extra jumps, grab range and throw strength are multiplied once, with the
    /// originals saved for Restore. Speed and grab strength use timed overrides renewed each frame,
    /// and health regenerates in whole points. LateUpdate then rescales the frame's stamina change.
    /// </summary>
    public class LastStandBuffs : MonoBehaviour
    {
        private PlayerAvatar applied;
        private PlayerController appliedController;
        private float baseJumpForce;
        private float baseGrabRange;
        private float baseThrow;
        private int baseJumpExtra;
        /// <summary>
        /// Fraction of a health point carried between frames, because Heal takes whole points.
        /// </summary>
        private float regenCarry;

        private void Update()
        {
            PlayerController controller = PlayerController.instance;
            PlayerAvatar player = controller != null ? controller.playerAvatarScript : null;
            bool buffed = player != null && LastStandState.IsBuffed(player) && !Fields.DeadSet(player);

            // A change of avatar restores the old one first, so base values are always captured
            // from unboosted numbers.
            if (!buffed || player != applied)
            {
                Restore();
            }

            if (!buffed)
            {
                return;
            }

            PhysGrabber grabber = player.physGrabber;

            // applied is null only on the first buffed frame after a restore, so the multipliers
            // are applied once and never compounded.
            if (applied == null)
            {
                applied = player;
                appliedController = controller;
                baseJumpForce = controller.JumpForce;
                baseJumpExtra = Fields.JumpExtra(controller);

                controller.JumpForce = baseJumpForce * Plugin.JumpMultiplier.Value;
                Fields.JumpExtra(controller) = baseJumpExtra + Plugin.ExtraJumps.Value;

                if (grabber != null)
                {
                    baseGrabRange = grabber.grabRange;
                    baseThrow = grabber.throwStrength;
                    grabber.grabRange = baseGrabRange * Plugin.RangeMultiplier.Value;
                    grabber.throwStrength = baseThrow * Plugin.ThrowMultiplier.Value;
                }

                regenCarry = 0f;
            }

            // These overrides are timed, so they are asked for again each frame.
            controller.OverrideSpeed(Plugin.SpeedMultiplier.Value, 0.25f, 0f);

            // Restore does not undo these overrides; they lapse by themselves once they stop being
            // renewed.
            if (grabber != null)
            {
                grabber.OverrideGrabStrength(grabber.grabStrength * Plugin.StrengthMultiplier.Value, 0.25f);
            }

            float regen = Plugin.HealthRegenPerSecond.Value;
            if (regen > 0f && player.playerHealth != null)
            {
                // Example: 3 HP per second at 60 fps adds 0.05 per frame, so about every 20 frames
                // one point is healed and the remainder carries over.
                regenCarry += regen * Time.deltaTime;
                if (regenCarry >= 1f)
                {
                    int whole = Mathf.FloorToInt(regenCarry);
                    regenCarry -= whole;
                    player.playerHealth.Heal(whole);
                }
            }
        }

        // Scales the frame's stamina change after the game has applied it: gains by the
        // regen multiplier, losses by the drain multiplier. Jumps of 15 or more are left alone.
        private float lastEnergy = -1f;

        /// <summary>
        /// Example: with a regen multiplier of 2, energy going from 40 to 41 gives a change of 1,
        /// which becomes 2, so 42 is written, clamped to 0 to EnergyStart. A jump of 15 or more,
        /// such as a refill, is kept as it is.
        /// </summary>
        private void LateUpdate()
        {
            PlayerController controller = PlayerController.instance;
            if (controller == null || applied == null || controller.playerAvatarScript != applied)
            {
                // Resetting to -1 makes the first buffed frame only record a baseline, so a change
                // from before the buff is never scaled.
                lastEnergy = -1f;
                return;
            }

            float energy = controller.EnergyCurrent;

            if (lastEnergy >= 0f)
            {
                float change = energy - lastEnergy;
                if (Mathf.Abs(change) < 15f)
                {
                    if (change > 0f)
                    {
                        energy = lastEnergy + change * Plugin.StaminaRegenMultiplier.Value;
                    }
                    else if (change < 0f)
                    {
                        energy = lastEnergy + change * Plugin.StaminaDrainMultiplier.Value;
                    }

                    energy = Mathf.Clamp(energy, 0f, controller.EnergyStart);
                    controller.EnergyCurrent = energy;
                }
            }

            // Stores the value actually written, so the next change is measured from the already
            // scaled stamina.
            lastEnergy = energy;
        }

        private void Restore()
        {
            // Compared as a reference, so the boost is still taken back after the buffed avatar is
            // destroyed.
            if ((object)applied == null)
            {
                return;
            }

            // Values are written back only if the boosted controller is still the current one, even
            // when it now drives another avatar. Otherwise the buff is only forgotten.
            PlayerController controller = PlayerController.instance;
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

            // Cleared in every case, so the next buffed frame captures fresh base values.
            applied = null;
        }
    }

    // The "invincibility" of the last person standing: as long as this player is
    // immune, starting a knockdown on THIS player is blocked. Releasing one is always
    // allowed.
    [HarmonyPatch(typeof(PlayerTumble), "TumbleRequest")]
    internal static class BlockTumbleRequest
    {
        /// <summary>
        /// Returning false skips the original method. Requests made by the player's own input still
        /// pass while immune.
        /// </summary>
        private static bool Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
        {
            // Releasing a knockdown is always allowed; starting one is not.
            return !_isTumbling || _playerInput || !LastStandState.Immune(Fields.TumbleOwner(__instance));
        }
    }

    [HarmonyPatch(typeof(PlayerTumble), "TumbleSet")]
    internal static class BlockTumbleSet
    {
        private static bool Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
        {
            return !_isTumbling || _playerInput || !LastStandState.Immune(Fields.TumbleOwner(__instance));
        }
    }

    [HarmonyPatch(typeof(PlayerTumble), "TumbleOverride")]
    internal static class BlockTumbleOverride
    {
        /// <summary>
        /// Turning the override off always passes; turning it on is blocked for an immune owner.
        /// </summary>
        private static bool Prefix(PlayerTumble __instance, bool _active)
        {
            return !_active || !LastStandState.Immune(Fields.TumbleOwner(__instance));
        }
    }

    [HarmonyPatch]
    internal static class BlockTumbleMisc
    {
        /// <summary>
        /// Names with no matching method are left out, so a missing one is skipped instead of
        /// failing the patch.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            string[] names =
            {
                "TumbleForce", "TumbleTorque", "TumbleStunTime", "TumbleOverrideTime",
                "DisableCustomGravity"
            };

            foreach (string name in names)
            {
                MethodBase method = AccessTools.Method(typeof(PlayerTumble), name);
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// These calls are blocked outright, whatever their arguments, while the owner is immune.
        /// </summary>
        private static bool Prefix(PlayerTumble __instance)
        {
            return !LastStandState.Immune(Fields.TumbleOwner(__instance));
        }
    }

    // Effects the game applies to the controller directly, without a knockdown, are
    // blocked while the local player is immune. Slows come in through OverrideSpeed
    // with a multiplier below 1 and are blocked there.
    [HarmonyPatch]
    internal static class BlockControllerEffects
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "AntiGravity", "MoveForce", "InputDisable" })
            {
                MethodBase method = AccessTools.Method(typeof(PlayerController), name);
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// Takes no instance, so the decision rests only on LastStandState.LocalImmune.
        /// </summary>
        private static bool Prefix()
        {
            return !LastStandState.LocalImmune();
        }
    }

    [HarmonyPatch(typeof(PlayerController), "OverrideSpeed")]
    internal static class BlockSlow
    {
        /// <summary>
        /// Multipliers of 1 or more pass, which includes the buff's own speed override when it is
        /// at least 1; only slows are blocked.
        /// </summary>
        private static bool Prefix(float _speedMulti)
        {
            return _speedMulti >= 1f || !LastStandState.LocalImmune();
        }
    }

    // Damage reduction for the buffed player: the damage passed to PlayerHealth.Hurt
    // is scaled down, but never below 1.
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    internal static class DamageReduction
    {
        /// <summary>
        /// Reference to PlayerHealth's private playerAvatar field, used to find whose damage is
        /// being dealt.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerHealth, PlayerAvatar> Owner =
            AccessTools.FieldRefAccess<PlayerHealth, PlayerAvatar>("playerAvatar");

        private static void Prefix(PlayerHealth __instance, ref int damage)
        {
            int percent = Plugin.DamageReductionPercent.Value;
            if (percent <= 0 || damage <= 0 || !LastStandState.IsBuffed(Owner(__instance)))
            {
                return;
            }

            // Example: 30 damage at 40% becomes 18; 1 damage at 90% rounds to 0 and is raised to
            // 1, as is any damage at 100%.
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * (1f - percent / 100f)));
        }
    }

    // The buff has to reach all players, so the sender's device tells the others over
    // the game's own network channel (PUN raise event), and each of them marks that
    // avatar as buffed and shows the effects or the banner.
    internal static class LastStandNetwork
    {
        /// <summary>
        /// Identifies this mod's messages among all raised events; Photon reserves codes 200 and
        /// above, so this one has to stay below that.
        /// </summary>
        private const byte EventCode = 173;

        /// <summary>
        /// Each call adds another handler, so calling it more than once would handle every message
        /// more than once.
        /// </summary>
        public static void Register()
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        public static void SendRevive(PlayerAvatar player, float invincible)
        {
            // Offline there are no other clients to tell.
            if (!SemiFunc.IsMultiplayer() || player.photonView == null)
            {
                return;
            }

            // The payload is the ViewID and the invincibility seconds, sent reliably to every
            // client except the sender, which never receives its own message.
            PhotonNetwork.RaiseEvent(
                EventCode,
                new object[] { player.photonView.ViewID, invincible },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                SendOptions.SendReliable);
        }

        private static void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != EventCode)
            {
                return;
            }

            try
            {
                // A payload of the wrong shape throws here, so it is logged by the catch below and
                // dropped.
                object[] data = (object[])photonEvent.CustomData;
                PhotonView view = PhotonView.Find((int)data[0]);
                PlayerAvatar player = view != null ? view.GetComponent<PlayerAvatar>() : null;
                if (player == null)
                {
                    return;
                }

                float invincible = (float)data[1];
                LastStandState.SetBuffed(player);

                // A positive time plays the revive effect, shield and banner; 0, as sent at round
                // start, shows only the banner.
                if (invincible > 0f)
                {
                    LastStandEffects.Show(player, invincible);
                }
                else
                {
                    LastStandBanner.Announce(player);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Bad Last Stand message: " + e.Message);
            }
        }
    }
}
