/*
 * Runs a host-driven revive for dead players in the shop or truck, over a small event protocol
 * with codes 186 to 189. Tick drives it every frame. LocalTick watches the local player's death
 * and sends a request when the key is pressed. HostTick lifts the heads of accepted requests and
 * revives them, and GlowTick animates the glow objects. OnEvent routes a request to HandleRequest
 * on the host, which refuses with 189 or starts a sequence announced with 187, later ended with
 * 188. Sequences exist only on the host; glows, countdown and prompt state live on every client,
 * keyed by the avatar's PhotonView id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace Landafen.HandsOffMyLoot;

// A dead player in the shop or the truck presses the respawn key. The host floats their death
// head up, and when the rise ends the player is revived where the head is, with a few seconds
// of protection. Every client shows one glow per respawning player.
internal static class Respawn
{
    /// <summary>
    /// Host-side record of one accepted respawn. StartTime uses scaled Time.time, so the rise
    /// follows game time, while glows and the countdown use unscaled time.
    /// </summary>
    private sealed class Sequence
    {
        public PlayerAvatar Avatar;
        public int ViewId;
        public float StartTime;
        public float Duration;
    }

    /// <summary>
    /// One client-side glow: a standalone light plus an optional looping swirl. Once Finishing is
    /// set, GlowTick fades it from FinishTime instead of pulsing it.
    /// </summary>
    private sealed class Glow
    {
        public PlayerAvatar Avatar;
        public GameObject Root;
        public Light Light;
        public ParticleSystem Swirl;
        public float StartTime;          // unscaled
        public float Duration;
        public bool Finishing;
        public float FinishTime;         // unscaled
        public float FadeFrom;           // the light's intensity when the finish began
    }

    private const float RiseHeight = 1.2f;
    private const float MinDeadSecondsBeforePrompt = 1f;  // don't flash if you pressed the key as you died
    /// <summary>
    /// Seconds the local player waits for a 187 or 189 from the host before giving up on a request.
    /// </summary>
    private const float AnswerTimeout = 3f;
    private static readonly Dictionary<int, Sequence> sequences = new();  // host only
    private static readonly Dictionary<int, Glow> glows = new();          // every client
    /// <summary>
    /// deadSince, requestedAt and countdownStart use -1 for "not set". They record, in unscaled
    /// time, when the local player was first seen dead, when the key was pressed, and when the
    /// host's 187 arrived.
    /// </summary>
    private static float deadSince = -1f;
    private static float requestedAt = -1f;
    private static float countdownStart = -1f;   // unscaled
    private static float countdownLength;
    /// <summary>
    /// A refusal or timeout note, which PromptText shows ahead of everything else until
    /// messageUntil.
    /// </summary>
    private static string message;
    private static float messageUntil;

    /// <summary>
    /// Used to word refusals; HostAllowsHere adds the host's per-place settings on top.
    /// </summary>
    private static bool InShopOrTruck => SemiFunc.RunIsShop() || SemiFunc.RunIsLobby();

    private static bool HostAllowsHere =>
        (SemiFunc.RunIsShop() && Plugin.RespawnInShop.Value) ||
        (SemiFunc.RunIsLobby() && Plugin.RespawnInTruck.Value);

    /// <summary>
    /// True only while the run isn't restarting and the game director is in its main state, so
    /// requests made during loading are refused.
    /// </summary>
    private static bool LevelReady =>
        RunManager.instance != null
        && !GameAccess.IsRestarting(RunManager.instance)
        && GameDirector.instance != null
        && GameDirector.instance.currentState == GameDirector.gameState.Main;

    private static PlayerAvatar LocalAvatar =>
        PlayerController.instance == null ? null : PlayerController.instance.playerAvatarScript;

    // Dead: the body is disabled and its death head has been triggered.
    internal static bool IsDead(PlayerAvatar avatar)
    {
        var head = GameAccess.DeathHead(avatar);
        return GameAccess.IsDisabled(avatar) && head != null && GameAccess.HeadTriggered(head);
    }

    /// <summary>
    /// Outside a multiplayer room everything is dropped on every call, so leaving a room never
    /// keeps stale sequences or glows. Local input runs first, then the host's sequences, then the
    /// glows.
    /// </summary>
    internal static void Tick()
    {
        if (!GameAccess.RespawnSupported || GameManager.instance == null || !GameManager.Multiplayer()
            || !PhotonNetwork.InRoom)
        {
            ClearAll();
            return;
        }
        LocalTick();
        if (PhotonNetwork.IsMasterClient) HostTick();
        GlowTick();
    }

    // Drops every running respawn and glow, so nothing is left floating or glowing.
    private static void ClearAll()
    {
        sequences.Clear();
        foreach (var glow in glows.Values)
            if (glow.Root != null) UnityEngine.Object.Destroy(glow.Root);
        glows.Clear();
        deadSince = requestedAt = countdownStart = -1f;
    }

    // ── Local player ──────────────────────────────────────────────────────

    private static void LocalTick()
    {
        var avatar = LocalAvatar;
        bool levelReady = LevelReady
            && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;

        // When any condition fails, all three markers are reset, so a new death waits the
        // one-second delay again and an old request can't time out later.
        if (avatar == null || !IsDead(avatar) || !InShopOrTruck || !levelReady)
        {
            deadSince = requestedAt = countdownStart = -1f;
            return;
        }
        if (deadSince < 0f) deadSince = Time.unscaledTime;

        // A request only counts as unanswered while no countdown has started. For example, a press
        // at 10.0 with no 187 by 13.0 gives up, shows the message and enables the key again.
        if (requestedAt >= 0f && countdownStart < 0f && Time.unscaledTime - requestedAt > AnswerTimeout)
        {
            requestedAt = -1f;
            ShowMessage("No answer from the host. The host needs Hands Off My Loot for respawning.");
            Plugin.Log.LogWarning("Respawn: no answer from the host (does the host have Hands Off My Loot?).");
        }

        // The key is ignored while it is being typed into a text field.
        if (Plugin.RespawnEnabled.Value
            && Time.unscaledTime - deadSince >= MinDeadSecondsBeforePrompt
            && requestedAt < 0f && countdownStart < 0f && LevelReady
            && Input.GetKeyDown(Plugin.RespawnKey.Value) && SemiFunc.NoTextInputsActive())
        {
            // Setting requestedAt blocks further presses until the host answers, the request times
            // out, or the player stops being dead.
            requestedAt = Time.unscaledTime;
            int viewId = avatar.photonView.ViewID;
            // The host handles its own request directly, with its own actor number and no network
            // round trip.
            if (PhotonNetwork.IsMasterClient) HandleRequest(viewId, PhotonNetwork.LocalPlayer.ActorNumber);
            else
            {
                Plugin.Log.LogInfo($"Respawn: you pressed {Plugin.RespawnKey.Value}; asking the host.");
                Net.ToHost(Net.RespawnRequest, viewId);
            }
        }
    }

    internal static void ShowMessage(string text)
    {
        message = text;
        // Every message lasts four seconds; a new one replaces the old one and restarts the timer.
        messageUntil = Time.unscaledTime + 4f;
    }

    // ── Host ──────────────────────────────────────────────────────────────

    // senderActor is the caller's actor number as Photon sees it, so a player can't revive
    // someone else by lying about the id in the message.
    private static void HandleRequest(int viewId, int senderActor)
    {
        var avatar = SemiFunc.PlayerAvatarGetFromPhotonID(viewId);
        string refusal = null;

        // The checks run in order and the first failure wins, so a host with respawning off always
        // reports that before anything about the place or the player.
        if (!Plugin.RespawnEnabled.Value)
        {
            refusal = "The host has respawning turned off.";
        }
        else if (!HostAllowsHere)
        {
            refusal = InShopOrTruck
                ? "The host has respawning turned off here."
                : "You can only respawn in the shop or the truck.";
        }
        else if (!LevelReady)
        {
            refusal = "Wait until everyone has loaded in.";
        }
        else if (avatar == null || avatar.photonView == null || avatar.photonView.OwnerActorNr != senderActor)
        {
            // The view id must belong to an avatar owned by the sender. A mismatch gets the same
            // refusal as a missing avatar.
            refusal = "The host couldn't find your player.";
        }
        else if (sequences.ContainsKey(viewId))
        {
            return;  // already on the way back (e.g. a double press)
        }
        else if (!IsDead(avatar))
        {
            refusal = "You're already back.";
        }

        // A refusal to the host's own player is shown locally and clears its pending request.
        // Other players get it back alone as code 189, carrying the reason text.
        if (refusal != null)
        {
            Plugin.Log.LogInfo($"Respawn: refused {(avatar != null ? Name(avatar) : $"player {senderActor}")}: {refusal}");
            if (senderActor == PhotonNetwork.LocalPlayer.ActorNumber)
            {
                requestedAt = -1f;
                ShowMessage(refusal);
            }
            else Net.ToPlayer(senderActor, Net.RespawnDenied, viewId, refusal);
            return;
        }

        StartSequence(avatar, viewId);
    }

    private static void StartSequence(PlayerAvatar avatar, int viewId)
    {
        // With no physics object on the head there is nothing to lift, so the request is dropped
        // without an answer and the requester's request times out.
        var head = GameAccess.HeadPhysics(GameAccess.DeathHead(avatar));
        if (head == null) return;

        // Dead far below the truck's safety point: move the head up onto it first.
        var truck = TruckSafetySpawnPoint.instance;
        // Example: safety point at y 0 and head at y -30. Since -30 < -25, the head is moved 0.5 m
        // above the point before the rise starts.
        if (truck != null && head.centerPoint.y < truck.transform.position.y - 25f)
            head.Teleport(truck.transform.position + Vector3.up * 0.5f, Quaternion.identity);

        float seconds = Plugin.RespawnSeconds.Value;
        // Keyed by view id, so one player never has two sequences. The 187 broadcast carries the
        // duration, which starts every client's glow and the owner's countdown.
        sequences[viewId] = new Sequence
        {
            Avatar = avatar,
            ViewId = viewId,
            StartTime = Time.time,
            Duration = seconds,
        };
        Net.ToAll(Net.RespawnStart, viewId, seconds);
        Plugin.Log.LogInfo($"{Name(avatar)} is respawning ({seconds:0.#}s).");
    }

    private static void HostTick()
    {
        if (sequences.Count == 0) return;
        if (!LevelReady || !InShopOrTruck)
        {
            sequences.Clear();        // level changed under us: never half a revive
            return;
        }

        // Ids are collected here and removed after the loop, because the dictionary can't change
        // while it is being enumerated.
        var finished = new List<int>();
        foreach (var sequence in sequences.Values)
        {
            var avatar = sequence.Avatar;
            var head = GameAccess.HeadPhysics(GameAccess.DeathHead(avatar));
            // A cancel is broadcast as 188 with zero protection and revived false, so glows fade
            // and the owner's countdown clears.
            if (avatar == null || head == null || !IsDead(avatar))
            {
                finished.Add(sequence.ViewId);   // left the truck / already back: just cancel
                Net.ToAll(Net.RespawnFinish, sequence.ViewId, 0f, false);
                continue;
            }

            // Progress runs from 0 to 1; for example, a 5 s sequence 2 s in gives t = 0.4.
            float t = Mathf.Clamp01((Time.time - sequence.StartTime) / sequence.Duration);
            FloatHead(head, t, sequence.Duration);

            if (t >= 1f)
            {
                finished.Add(sequence.ViewId);
                Finish(sequence);
            }
        }
        foreach (int viewId in finished) sequences.Remove(viewId);
    }

    private static void FloatHead(PhysGrabObject head, float t, float duration)
    {
        // Suspended for the whole rise: no gravity, not grabbable, indestructible.
        head.OverrideZeroGravity(0.2f);
        // Each override lasts 0.2 s and is renewed on every host frame, so all of them lapse about
        // 0.2 s after the last call.
        head.OverrideGrabDisable(0.2f);
        head.OverrideIndestructible(0.2f);
        head.OverrideDrag(4f, 0.2f);
        head.OverrideAngularDrag(2f, 0.2f);

        var body = head.rb;
        if (body == null || body.isKinematic) return;

        // Upward speed ramps smoothly from 0.4 to 1.4 times RiseHeight / duration. A 5 s rise
        // gives 0.096 m/s at the start and 0.336 m/s at the end. Anything within 0.45 m above
        // stops the climb, while the spin goes on.
        float up = SomethingAbove(head, body) ? 0f : RiseHeight / duration * Mathf.SmoothStep(0.4f, 1.4f, t);
        body.linearVelocity = Vector3.up * up;
        // The spin about the vertical axis speeds up from 0.5 to 4 rad/s over the rise.
        body.angularVelocity = new Vector3(0f, Mathf.Lerp(0.5f, 4f, t), 0f);
    }

    // Never lift it into a ceiling.
    private static bool SomethingAbove(PhysGrabObject head, Rigidbody body)
    {
        // Triggers are ignored, and hits on the head's own rigidbody are skipped so the head never
        // blocks itself.
        var hits = Physics.RaycastAll(
            head.centerPoint, Vector3.up, 0.45f, ~0,
            QueryTriggerInteraction.Ignore);
        foreach (var hit in hits)
            if (hit.rigidbody != body) return true;
        return false;
    }

    private static void Finish(Sequence sequence)
    {
        var avatar = sequence.Avatar;
        avatar.Revive(false);  // where the head is

        // Health is a percentage of the maximum, never below 1. For example, max 100 at 35% gives
        // 35, a heal of 34 on top of the revive; 0% gives 1 and no heal.
        int max = GameAccess.MaxHealth(avatar.playerHealth);
        int health = Mathf.Max(1, Mathf.RoundToInt(max * Plugin.RespawnHealthPercent.Value / 100f));
        if (health > 1) avatar.playerHealth.HealOther(health - 1, true);

        // The 188 broadcast carries the protection seconds, which each client applies through
        // Protect.
        Net.ToAll(Net.RespawnFinish, sequence.ViewId, Plugin.RespawnProtectionSeconds.Value, true);
        Plugin.Log.LogInfo($"{Name(avatar)} respawned with {health} health.");
    }

    // ── All clients: events ───────────────────────────────────────────────

    internal static void OnEvent(EventData photonEvent)
    {
        byte code = photonEvent.Code;
        // Only this feature's four codes are handled, and every payload must start with the int
        // view id.
        if (code < Net.RespawnRequest || code > Net.RespawnDenied) return;

        var data = Net.Read(photonEvent);
        if (data == null || data.Length < 1 || data[0] is not int viewId) return;

        switch (code)
        {
            case Net.RespawnRequest:  // request: only the host acts on it
                if (PhotonNetwork.IsMasterClient) HandleRequest(viewId, photonEvent.Sender);
                break;

            case Net.RespawnStart:  // respawn start
                // Events 187 to 189 are ignored unless Net.FromHost accepts them, and each needs
                // its extra fields with exactly these types.
                if (!Net.FromHost(photonEvent) || data.Length < 2 || data[1] is not float seconds) break;
                StartGlow(viewId, seconds);
                if (IsLocalView(viewId))
                {
                    // Starting the countdown also halts LocalTick's answer timeout, which only
                    // runs while countdownStart is unset.
                    countdownStart = Time.unscaledTime;
                    countdownLength = seconds;
                    if (!PhotonNetwork.IsMasterClient)
                        Plugin.Log.LogInfo($"Respawn: the host is bringing you back ({seconds:0.#}s).");
                }
                break;

            case Net.RespawnFinish:  // respawn finish
                if (!Net.FromHost(photonEvent) || data.Length < 3
                    || data[1] is not float protection || data[2] is not bool revived) break;
                FinishGlow(viewId, revived);
                // Protection runs on every client for the revived avatar, but only when the host
                // sent a positive time and the controller instance exists.
                if (revived && protection > 0f && HandsOffMyLootController.Instance != null)
                    HandsOffMyLootController.Instance.StartCoroutine(Protect(viewId, protection));
                if (IsLocalView(viewId))
                {
                    // Clearing both markers lets the key hint return if the player is still dead,
                    // as after a cancel.
                    requestedAt = countdownStart = -1f;
                    if (!PhotonNetwork.IsMasterClient)
                        Plugin.Log.LogInfo(revived
                            ? $"Respawn: you're back ({protection:0.#}s of protection)."
                            : "Respawn: cancelled (you were already revived, or the level changed).");
                }
                break;

            case Net.RespawnDenied:  // request refused
                // A refusal is only acted on by the player whose view it names.
                if (!Net.FromHost(photonEvent) || !IsLocalView(viewId) || data.Length < 2
                    || data[1] is not string reason) break;
                requestedAt = -1f;
                ShowMessage(reason);
                Plugin.Log.LogInfo($"Respawn: the host said no: {reason}");
                break;
        }
    }

    private static bool IsLocalView(int viewId)
    {
        var avatar = LocalAvatar;
        return avatar != null && avatar.photonView != null && avatar.photonView.ViewID == viewId;
    }

    // Waits one frame, then makes the player invincible for the protection time.
    private static IEnumerator Protect(int viewId, float seconds)
    {
        yield return null;
        var avatar = SemiFunc.PlayerAvatarGetFromPhotonID(viewId);
        if (avatar != null && avatar.playerHealth != null) avatar.playerHealth.InvincibleSet(seconds);
    }

    // ── Glow (local on every client) ──────────────────────────────────────

    private static void StartGlow(int viewId, float duration)
    {
        var avatar = SemiFunc.PlayerAvatarGetFromPhotonID(viewId);
        var head = GameAccess.DeathHead(avatar);
        if (head == null) return;
        // A second start for the same player replaces its old glow object.
        if (glows.TryGetValue(viewId, out var old) && old.Root != null)
            UnityEngine.Object.Destroy(old.Root);

        // Own object, never a child of the head.
        var root = new GameObject("Hands Off My Loot Respawn Glow");
        root.transform.position = HeadCenter(head);

        var light = root.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.45f, 1f, 0.75f);
        light.range = 3f;
        // The light starts dark; GlowTick sets its intensity from then on.
        light.intensity = 0f;

        ParticleSystem swirl = null;
        if (avatar.playerReviveEffects != null && avatar.playerReviveEffects.swirlParticle != null)
        {
            // The swirl is copied from the avatar's revive effects and set to loop so it lasts the
            // whole rise. Without those effects the glow is just the light.
            var instance = UnityEngine.Object.Instantiate(
                avatar.playerReviveEffects.swirlParticle.gameObject, root.transform);
            instance.transform.localPosition = Vector3.zero;
            instance.SetActive(true);
            swirl = instance.GetComponent<ParticleSystem>();
            if (swirl != null)
            {
                var main = swirl.main;
                main.loop = true;
                swirl.Play(true);
            }
        }

        glows[viewId] = new Glow
        {
            Avatar = avatar,
            Root = root,
            Light = light,
            Swirl = swirl,
            StartTime = Time.unscaledTime,
            Duration = duration,
        };
    }

    private static void FinishGlow(int viewId, bool revived)
    {
        // A finish for a glow that was never made, or whose object is gone, just drops the entry.
        if (!glows.TryGetValue(viewId, out var glow) || glow.Root == null)
        {
            glows.Remove(viewId);
            return;
        }
        glow.Finishing = true;
        glow.FinishTime = Time.unscaledTime;
        // Emission stops, but particles already alive are left to die out while the light fades.
        if (glow.Swirl != null) glow.Swirl.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        if (revived && glow.Light != null) glow.Light.intensity = 8f;  // little burst, then fade
        glow.FadeFrom = glow.Light != null ? glow.Light.intensity : 0f;
    }

    private static void GlowTick()
    {
        if (glows.Count == 0) return;
        var done = new List<int>();
        foreach (var kv in glows)
        {
            var glow = kv.Value;
            if (glow.Root == null) { done.Add(kv.Key); continue; }

            if (glow.Finishing)
            {
                // f counts 0.6 s units since the finish. The light reaches zero at f = 1 (0.6 s),
                // and the object is destroyed at f = 2.5 (1.5 s).
                float f = (Time.unscaledTime - glow.FinishTime) / 0.6f;
                if (glow.Light != null) glow.Light.intensity = Mathf.Lerp(glow.FadeFrom, 0f, f);
                if (f >= 2.5f)
                {
                    UnityEngine.Object.Destroy(glow.Root);
                    done.Add(kv.Key);
                }
                continue;
            }

            var head = GameAccess.DeathHead(glow.Avatar);
            // The glow follows the head only while it is triggered, that is, while the player is
            // still dead.
            if (head != null && GameAccess.HeadTriggered(head)) glow.Root.transform.position = HeadCenter(head);

            float t = Mathf.Clamp01((Time.unscaledTime - glow.StartTime) / glow.Duration);
            // pulse swings between 0.6 and 1.0 and speeds up from 6 to 16 rad/s as t reaches 1,
            // while the base brightness climbs from 0.6 to 4.
            float pulse = 0.8f + 0.2f * Mathf.Sin(Time.unscaledTime * (6f + 10f * t));
            if (glow.Light != null) glow.Light.intensity = Mathf.Lerp(0.6f, 4f, t) * pulse;

            if (Time.unscaledTime - glow.StartTime > glow.Duration + 5f)
                FinishGlow(kv.Key, false);  // no finish from the host: drop the glow
        }
        foreach (int viewId in done) glows.Remove(viewId);
    }

    private static Vector3 HeadCenter(PlayerDeathHead head)
    {
        var body = GameAccess.HeadPhysics(head);
        // Falls back to the head's own transform when it has no physics object.
        return body != null ? body.centerPoint : head.transform.position;
    }

    private static string Name(PlayerAvatar avatar)
    {
        // Only used in log lines.
        return avatar != null && avatar.photonView != null && avatar.photonView.Owner != null
            ? avatar.photonView.Owner.NickName
            : "A player";
    }

    // ── Prompt text (drawn by HandsOffMyLootHud) ─────────────────────────────────────────

    internal static string PromptText()
    {
        // Shown in priority order: a recent message, the countdown, a pending request, then the
        // key hint. Null means nothing is drawn; deadSince is unset whenever LocalTick isn't
        // tracking a death.
        if (message != null && Time.unscaledTime < messageUntil) return message;
        if (deadSince < 0f) return null;

        if (countdownStart >= 0f)
        {
            // Rounds up and never drops below 1. For example, 5 s with 2.3 s gone shows 3, and it
            // keeps showing 1 after time runs out until the 188 arrives.
            int seconds = Mathf.Max(1, Mathf.CeilToInt(countdownLength - (Time.unscaledTime - countdownStart)));
            return $"Respawning in {seconds}...";
        }
        if (requestedAt >= 0f) return "Respawning...";

        if (Plugin.RespawnEnabled.Value && Time.unscaledTime - deadSince >= MinDeadSecondsBeforePrompt)
            return $"Press <b>[{Plugin.RespawnKey.Value}]</b> to respawn";
        return null;
    }
}
