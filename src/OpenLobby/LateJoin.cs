/*
 * Runs the host side of late joining, plus a loading-screen unstick for joiners. Each host frame,
 * HostTick opens the Photon room and its Steam or public listing once a truck or shop level with
 * late join enabled has generated and reached Main state, and closes it if that setting goes off.
 * Harmony hooks drive level changes: BeforeLevelChange closes the room and strips buffered RPCs,
 * AfterLevelChange undoes the persistent mark and arms cleanupPending on a reload, and BeforeLoad
 * then destroys old run objects. OnPlayerAvatarStart records each joiner per LevelGenerator and
 * either queues one shop reload or places them at a spawn point.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Landafen.OpenLobby
{
    // Lets friends join while you are still in the truck or the shop.
    //
    // The room is opened while the host is in a level where late join is turned on, and it is
    // closed again before every level change. A joiner in the shop gets the shop reloaded for
    // everyone so they can load in; a joiner in the truck is placed at a spawn point.
    //
    // If old level data couldn't be cleared, joining is paused for that level. The next level
    // tries again, and the reason is shown in the lobby info panel.
    internal static class LateJoin
    {
        /// <summary>
        /// Set by OpenJoining and cleared by CloseJoining. HostTick uses it to close only a room
        /// this class opened, and it is reset whenever this client stops being the multiplayer
        /// host.
        /// </summary>
        private static bool openedByUs;
        /// <summary>
        /// Armed by AfterLevelChange when a joinable level is being reloaded. It is consumed by the
        /// very next BeforeLoad call, whatever scene that call loads.
        /// </summary>
        private static bool cleanupPending;
        // Old level data couldn't be cleared, so joining stays closed for this level. The next
        // level tries again, and BlockReason explains what went wrong.
        private static bool blockedThisLevel;
        /// <summary>
        /// Null unless BeforeLoad paused joining, and reset to null by BeforeLevelChange. While it
        /// is set, the overlay shows the paused line instead of the opening line.
        /// </summary>
        internal static string BlockReason { get; private set; }

        // Players who joined while this level was the truck or the shop. A level change doesn't
        // wait for those of them that are still loading.
        private static readonly HashSet<int> lateJoiners = new HashSet<int>();
        /// <summary>
        /// Actor numbers whose outro wait was already skipped in this level. It is used only to
        /// keep the log line to one per joiner.
        /// </summary>
        private static readonly HashSet<int> outroSkipped = new HashSet<int>();

        // The level the sets above belong to.
        private static LevelGenerator lateJoinersLevel;

        // How long this client has looked stuck on the loading screen.
        private static float clientStuckTimer;

        // The run manager's view, marked persistent while a level change is running.
        private static PhotonView taggedRunView;

        /// <summary>
        /// The same host checks that start HostTick, plus the enable setting. Every hook below does
        /// nothing while this is false.
        /// </summary>
        private static bool HostActive => Plugin.LateJoinEnabled.Value
            && GameManager.instance != null && GameManager.Multiplayer()
            && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

        internal static bool IsTruck(Level level) =>
            level != null && RunManager.instance != null && level == RunManager.instance.levelLobby;

        // Any of the run's shop levels.
        internal static bool IsShop(Level level) =>
            level != null && RunManager.instance != null
            && RunManager.instance.levelShop != null && RunManager.instance.levelShop.Contains(level);

        // A level where late join is turned on in the settings.
        internal static bool IsJoinableLevel(Level level) =>
            (IsTruck(level) && Plugin.LateJoinInTruck.Value) || (IsShop(level) && Plugin.LateJoinInShop.Value);

        // One line for the lobby info panel, whatever kind of level the host is in.
        internal static string Where(Level level) =>
            level == null || RunManager.instance == null ? "loading" :
            level == RunManager.instance.levelLobbyMenu ? "lobby menu" :
            IsTruck(level) ? "truck" :
            IsShop(level) ? "shop" :
            SemiFunc.IsLevelArena(level) ? "arena" : "level";

        // Runs once per frame on the host.
        internal static void HostTick()
        {
            // The room only ever opens because of this module and only on the host.
            if (!(GameManager.instance != null && GameManager.Multiplayer()
                && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient))
            {
                // Ownership is forgotten whenever this client isn't the multiplayer host, so it
                // starts clean if it becomes host later.
                openedByUs = false;
                return;
            }

            if (!Plugin.LateJoinEnabled.Value)
            {
                // With the setting off, a room this class never opened is left exactly as it is.
                if (openedByUs) CloseJoining("late join was turned off");
                return;
            }

            RunManager run = RunManager.instance;
            LevelGenerator generator = LevelGenerator.Instance;
            GameDirector director = GameDirector.instance;
            Room room = PhotonNetwork.CurrentRoom;

            // Runs before the restart and null checks so that a new generator empties the
            // per-level sets even on frames that return early.
            TrackLevel(generator);

            // Let the level change go on without the joiners that are still loading.
            if (run != null && director != null && GameAccess.IsRestarting(run))
            {
                // While a restart runs, nothing is opened or closed here; only the outro wait for
                // loading joiners is trimmed.
                SkipOutroWaitForLoadingJoiners(director);
                return;
            }

            // A missing singleton, which is common mid-load, just skips this frame.
            if (run == null || generator == null || director == null || room == null) return;

            // Opening needs all of these: a joinable level, finished generation, the director in
            // Main, no pause from BeforeLoad, and a closed room. Example: in the shop with shop
            // late join on but blockedThisLevel set, the room stays closed until the next
            // BeforeLevelChange clears the flag.
            if (IsJoinableLevel(run.levelCurrent) && generator.Generated
                && director.currentState == GameDirector.gameState.Main && !blockedThisLevel
                && !room.IsOpen)
            {
                OpenJoining(run.levelCurrent);
            }
            else if (openedByUs && room.IsOpen
                && ((IsTruck(run.levelCurrent) || IsShop(run.levelCurrent)) && !IsJoinableLevel(run.levelCurrent))) // late join for this level was turned off
            {
                // Only a truck or shop whose own setting was switched off while this class held
                // the room open is closed here. Other levels are closed by BeforeLevelChange
                // instead.
                CloseJoining("late join in the " + Where(run.levelCurrent) + " was turned off");
            }
        }

        /// <summary>
        /// Set by the first shop joiner. It is cleared by TrackLevel on the next generator, or by
        /// the reload coroutine when it gives up early, so several joiners share one reload.
        /// </summary>
        private static bool shopReloadQueued;

        // Everything here is per level, and the generator is recreated on every level change.
        private static void TrackLevel(LevelGenerator generator)
        {
            // A null generator also counts as a new level. The sets are therefore emptied while
            // the generator is missing and again when the new one appears.
            if (generator == lateJoinersLevel) return;
            lateJoinersLevel = generator;
            lateJoiners.Clear();
            outroSkipped.Clear();
            shopReloadQueued = false;
        }

        // Joiners who are still loading are marked as done with the outro, so the level change
        // isn't held up by them.
        private static void SkipOutroWaitForLoadingJoiners(GameDirector director)
        {
            // Nobody joined late in this level, so there is nothing to check.
            if (lateJoiners.Count == 0) return;
            foreach (PlayerAvatar player in director.PlayerList)
            {
                // Avatars without a view or an owner can't be matched to an actor number, so they
                // are skipped.
                Player owner = player != null && player.photonView != null ? player.photonView.Owner : null;
                if (owner == null || !lateJoiners.Contains(owner.ActorNumber)) continue;
                if (GameAccess.AvatarLevelAnimationDone(player)) continue; // The game let them into the level, so they must be waited for.
                if (!GameAccess.MarkOutroDone(player)) continue; // Couldn't be skipped safely, so wait for them as usual.

                // Add returns false for an actor number already present, so the message is logged
                // once per joiner although this runs on every restart frame.
                if (outroSkipped.Add(owner.ActorNumber))
                {
                    Plugin.Log.LogInfo(owner.NickName + " is still loading, so the level change doesn't wait for them.");
                }
            }
        }

        private static void OpenJoining(Level level)
        {
            // SetRoomOpen only lets Photon accept joins; who can find the room is set separately
            // below.
            PhotonNetwork.SetRoomOpen(true);

            // Public and friends-only use different visibility switches.
            if (PlayerLimit.IsPublicSession)
            {
                // A public session is listed in matchmaking by making the Photon room visible.
                PhotonNetwork.CurrentRoom.IsVisible = true;
            }
            else
            {
                SteamLobbyManager steam = SteamLobbyManager.instance;
                // A friends-only session is not made visible on Photon; only the Steam lobby is
                // unlocked.
                if (steam != null) steam.UnlockLobby(false);
            }

            openedByUs = true;
            Plugin.Log.LogInfo("Joining is open: friends can join while you're in the " + Where(level) + ".");
        }

        private static void CloseJoining(string why)
        {
            Room room = PhotonNetwork.CurrentRoom;
            // Returns when there is no room, or when the room is closed and wasn't opened here. An
            // open room is closed even if this class didn't open it, as happens on every level
            // change.
            if (room == null || (!room.IsOpen && !openedByUs)) return;

            PhotonNetwork.SetRoomOpen(false);
            // Both the Photon listing and the Steam lobby are shut whatever the session type,
            // whereas OpenJoining touches only one of them.
            room.IsVisible = false;

            SteamLobbyManager steam = SteamLobbyManager.instance;
            if (steam != null) steam.LockLobby();

            openedByUs = false;
            Plugin.Log.LogInfo("Joining is closed (" + why + ").");
        }

        // ----------------------------------------------------------------- changing level --

        // Runs before RunManager.ChangeLevel. Closes joining, clears the old level's buffered
        // calls and resets the per-level state.
        internal static void BeforeLevelChange(RunManager run)
        {
            // Non-hosts and restarts skip everything, so during a restart the pause flag, the
            // buffered calls and the run view are left as they are.
            if (!HostActive || GameAccess.IsRestarting(run)) return;

            CloseJoining("level change");
            // Joining is closed first, so nobody can join while the old buffered calls are being
            // removed.
            ClearOldBufferedMessages(run);
            // A new level starts with joining allowed again and no pending cleanup.
            blockedThisLevel = false;
            BlockReason = null;
            cleanupPending = false;

            // Keep the run manager's view alive through the level change.
            PhotonView runView = GameAccess.RunManagerView(run);
            // The view is only tagged when GameAccess reports that it can set persistence.
            // taggedRunView remembers it so that AfterLevelChange can reverse the mark.
            if (runView != null && GameAccess.CanSetPersistent)
            {
                GameAccess.SetPersistent(runView, true);
                taggedRunView = runView;
            }
        }

        // Finalizer, so it runs however RunManager.ChangeLevel ends.
        internal static void AfterLevelChange(RunManager run)
        {
            // There is nothing to undo when BeforeLevelChange tagged no view, as on a restart or
            // on a non-host.
            if (taggedRunView != null)
            {
                GameAccess.SetPersistent(taggedRunView, false);

                // Back in the menus, the run's buffered level updates would send joiners to
                // the old level, so they are removed.
                if (run != null && (run.levelCurrent == run.levelLobbyMenu || run.levelCurrent == run.levelMainMenu)
                    && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
                {
                    RemoveOldRunRpcs(taggedRunView.ViewID);
                }

                // Cleared so that a later finalizer call doesn't reset the same view again.
                taggedRunView = null;
            }

            // Clear the old level's objects once the reload starts.
            if (HostActive && GameAccess.IsRestarting(run) && IsJoinableLevel(run.levelCurrent))
            {
                // Only a reload of a truck or shop with late join enabled arms the cleanup.
                // BeforeLoad performs it just before the scene loads.
                cleanupPending = true;
            }
        }

        // Removes what the old level buffered, so joiners don't receive it: the run manager's
        // level updates, and every buffered call on the views that belong to the old scene.
        private static void ClearOldBufferedMessages(RunManager run)
        {
            PhotonView runView = GameAccess.RunManagerView(run);
            if (runView != null) RemoveOldRunRpcs(runView.ViewID); // Never teleport anyone back to the old level.

            // Scene views of the old level; runtime-instantiated views and views outside a
            // built scene are left alone.
            List<int> discarded = new List<int>();
            foreach (PhotonView view in PhotonNetwork.PhotonViewCollection)
            {
                // Skips invalid IDs of zero or below, the run manager's view (already handled
                // above) and views spawned at runtime.
                if (view == null || view.ViewID <= 0 || view == runView || view.isRuntimeInstantiated) continue;
                if (view.gameObject.scene.buildIndex == -1) continue;

                discarded.Add(view.ViewID);
            }

            // A null method name and a null caller list match every buffered RPC on that view.
            foreach (int viewId in discarded) PhotonNetwork.RemoveBufferedRPCs(viewId, null, null);
        }

        // The level update and all-dead calls the run manager buffers on its view.
        private static void RemoveOldRunRpcs(int viewId)
        {
            PhotonNetwork.RemoveBufferedRPCs(viewId, "UpdateLevelRPC", null);
            PhotonNetwork.RemoveBufferedRPCs(viewId, "AllPlayersDeadRPC", null);
        }

        // Runs immediately before PhotonNetwork.LoadLevel.
        internal static void BeforeLoad(string sceneName)
        {
            // The flag is consumed by the first load after it was armed, so a load of any other
            // scene also disarms it.
            if (!cleanupPending) return;
            cleanupPending = false;
            if (!HostActive || sceneName != "Reload") return;

            // Old objects are only removed once the room is confirmed closed.
            if (GameAccess.RoomCloseConfirmed != true)
            {
                // The pause lasts until BeforeLevelChange resets it. Until then, HostTick won't
                // open the room.
                blockedThisLevel = true;
                BlockReason = "the server didn't confirm the room was closed in time, so old level data couldn't be cleared";
                Plugin.Log.LogWarning("Late join paused for this level: " + BlockReason + ". It will try again next level.");
                return;
            }

            NetworkManager network = NetworkManager.instance;
            if (network == null)
            {
                blockedThisLevel = true;
                BlockReason = "the game's network manager wasn't found";
                Plugin.Log.LogWarning("Late join paused for this level: " + BlockReason + ".");
                return;
            }

            // This runs as a prefix to LoadLevel, so the objects are destroyed before the scene
            // load begins.
            network.DestroyRunObjects();
            Plugin.Log.LogInfo("Cleared old level objects so late joiners only load the truck or shop.");
        }

        // ---------------------------------------------------------- after they are in the level --

        // Postfix on PlayerAvatar.Start. In the truck or the shop, another player's avatar
        // starting means a late joiner:
        //   1. note the join, so a level change doesn't wait for them while they load,
        //   2. in the shop, queue a reload of the shop for everyone,
        //   3. in the truck, place them at a spawn point.
        internal static void OnPlayerAvatarStart(PlayerAvatar avatar)
        {
            // The host's own avatar is not a late joiner.
            if (!HostActive || avatar == null || avatar.photonView == null || avatar.photonView.IsMine) return;

            LevelGenerator generator = LevelGenerator.Instance;
            RunManager run = RunManager.instance;
            // Avatars that start while the level is still generating are not treated as late
            // joiners.
            if (generator == null || !generator.Generated || run == null) return;
            if (!IsTruck(run.levelCurrent) && !IsShop(run.levelCurrent)) return;

            // Resets the sets here too, because this can run before HostTick has seen the new
            // generator.
            TrackLevel(generator);

            // The join is recorded even when this level's setting is off or a restart is running,
            // so SkipOutroWaitForLoadingJoiners still covers the player.
            if (avatar.photonView.Owner != null) lateJoiners.Add(avatar.photonView.Owner.ActorNumber);
            // Without the controller there is nothing to host the coroutines. During a level
            // change, neither a reload nor a placement is started.
            if (OpenLobbyController.Instance == null || GameAccess.IsRestarting(run)) return;

            if (IsShop(run.levelCurrent) && Plugin.LateJoinInShop.Value)
            {
                // The shop is reloaded for everyone so the joiner can load in with them.
                // One reload covers every joiner in the same level.
                if (!shopReloadQueued)
                {
                    // The flag is set before the coroutine runs, so a second joiner in the same
                    // frame or during the wait doesn't start another reload.
                    shopReloadQueued = true;
                    OpenLobbyController.Instance.StartCoroutine(ReloadShopForJoiner(avatar));
                }
            }
            else if (IsTruck(run.levelCurrent) && Plugin.LateJoinInTruck.Value)
            {
                // No reload needed; the joiner is placed directly.
                OpenLobbyController.Instance.StartCoroutine(PlaceLateJoiner(avatar));
            }
        }

        private static IEnumerator ReloadShopForJoiner(PlayerAvatar avatar)
        {
            // The name is read now, because the avatar may be destroyed during the wait.
            string name = avatar != null && avatar.photonView != null && avatar.photonView.Owner != null
                ? avatar.photonView.Owner.NickName : "a player";

            // Give the joiner a moment before the reload.
            yield return new WaitForSecondsRealtime(1f);

            RunManager run = RunManager.instance;
            // Everything is checked again after the wait. If hosting, the shop or generation
            // changed, the flag is dropped so a later joiner can try again.
            if (!HostActive || run == null || GameAccess.IsRestarting(run) || !IsShop(run.levelCurrent)
                || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            {
                shopReloadQueued = false;
                yield break;
            }

            // On this path the flag stays set, so other joiners in this shop don't retry and don't
            // log the warning again.
            if (!GameAccess.CanMarkOutroDone)
            {
                Plugin.Log.LogWarning(name + " joined in the shop, but the shop can't be reloaded for them (game update?). They'll be stuck loading until they press Escape.");
                yield break;
            }

            Plugin.Log.LogInfo(name + " joined in the shop. Reloading the shop for everyone so they can load in with you (it restocks).");

            // Reload the level they are actually in.
            Level shop = run.levelCurrent;
            bool debugLevelSet = GameAccess.SetDebugLevel(run, shop);

            try
            {
                // The finally block runs even if ChangeLevel throws, so the level set above never
                // outlives this call.
                run.ChangeLevel(false, false, RunManager.ChangeLevelType.Shop);
            }
            finally
            {
                // Only clear the field if it was set here.
                if (debugLevelSet) GameAccess.SetDebugLevel(run, null);
            }
        }

        private static IEnumerator PlaceLateJoiner(PlayerAvatar avatar)
        {
            // The name is read before the wait, because the avatar may be gone afterwards.
            string name = avatar.photonView.Owner != null ? avatar.photonView.Owner.NickName : "a player";

            // Give the game a moment in case it places them itself.
            yield return new WaitForSecondsRealtime(1.5f);
            // Unity's null check also catches an avatar destroyed during the wait.
            if (avatar == null || !HostActive || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) yield break;

            if (GameAccess.IsSpawned(avatar))
            {
                Plugin.Log.LogInfo(name + " joined mid-run in the " + Where(RunManager.instance.levelCurrent) + " (the game placed them itself).");
                yield break;
            }

            SpawnPoint[] spawns = Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None);
            // Debug spawn points are avoided; they are used only when the level has no other spawn
            // points.
            List<SpawnPoint> usable = spawns.Where(p => p != null && !p.debug).ToList();
            if (usable.Count == 0) usable = spawns.Where(p => p != null).ToList();
            if (usable.Count == 0)
            {
                Plugin.Log.LogWarning("Couldn't place " + name + ": this level has no spawn points.");
                yield break;
            }

            // The integer Random.Range excludes its upper bound. With 4 spawn points, the index is
            // 0 to 3.
            SpawnPoint spot = usable[Random.Range(0, usable.Count)];
            avatar.Spawn(spot.transform.position, spot.transform.rotation, false);

            // An avatar created while a level is already loaded may lack a death head and tumble.
            GiveHeadAndTumble(avatar, name);

            Plugin.Log.LogInfo(name + " joined mid-run and was placed in the " + Where(RunManager.instance.levelCurrent) + ".");
        }

        private static void GiveHeadAndTumble(PlayerAvatar avatar, string name)
        {
            LevelGenerator generator = LevelGenerator.Instance;
            if (generator == null || !GameAccess.CanCheckHeadAndTumble)
            {
                Plugin.Log.LogWarning("Couldn't give " + name + " a death head and tumble; dying or being knocked over may not work for them this level.");
                return;
            }

            // Each part is created only when it is missing and the generator has a prefab.
            // PhotonNetwork.Instantiate creates it by prefab name as a networked object owned by
            // this client.
            if (GameAccess.DeathHead(avatar) == null && generator.PlayerDeathHeadPrefab != null)
            {
                PlayerDeathHead head = PhotonNetwork.Instantiate(generator.PlayerDeathHeadPrefab.name,
                    GameAccess.ParkingSpot(), Quaternion.identity, 0).GetComponent<PlayerDeathHead>();
                // The link is set on both sides, so the head and the avatar can each find the
                // other.
                head.playerAvatar = avatar;
                GameAccess.SetDeathHead(avatar, head);
            }

            if (GameAccess.Tumble(avatar) == null && generator.PlayerTumblePrefab != null)
            {
                PlayerTumble tumble = PhotonNetwork.Instantiate(generator.PlayerTumblePrefab.name,
                    GameAccess.ParkingSpot(), Quaternion.identity, 0).GetComponent<PlayerTumble>();
                tumble.playerAvatar = avatar;
                GameAccess.SetTumble(avatar, tumble);
            }
        }

        // On a joiner's side, the loading screen in the truck or the shop can keep waiting for
        // the other players' level animations. If it looks stuck for a few seconds, the other
        // players are marked as done so the loading screen can finish.
        internal static void ClientTick()
        {
            // Runs only on non-host clients. The timer is reset whenever these checks fail.
            if (!Plugin.LateJoinEnabled.Value || GameManager.instance == null || !GameManager.Multiplayer()
                || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
            {
                clientStuckTimer = 0f;
                return;
            }

            RunManager run = RunManager.instance;
            GameDirector director = GameDirector.instance;
            LoadingUI loading = LoadingUI.instance;
            PlayerAvatar self = PlayerController.instance != null ? PlayerController.instance.playerAvatarScript : null;

            // Stuck means: in a truck or shop, the director still in Start, this client's own
            // level animation done, and the loading screen not yet finished.
            bool stuck = run != null && director != null && loading != null && self != null
                && (IsShop(run.levelCurrent) || IsTruck(run.levelCurrent))
                && director.currentState == GameDirector.gameState.Start
                && GameAccess.AvatarLevelAnimationDone(self)
                && !GameAccess.LoadingScreenDone(loading);
            // Any frame that isn't stuck resets the timer, so the stall has to be continuous.
            if (!stuck) { clientStuckTimer = 0f; return; }

            clientStuckTimer += Time.unscaledDeltaTime;
            // About 3 seconds of real time must pass while stuck, roughly 180 frames at 60 fps.
            // The timer then restarts, so a stall that persists is retried every 3 seconds.
            if (clientStuckTimer < 3f) return;
            clientStuckTimer = 0f;

            int cleared = 0;
            foreach (PlayerAvatar other in director.PlayerList)
            {
                // Only avatars that MarkAvatarLevelAnimationDone reports as changed are counted,
                // and the host's own avatar is included if it is still waiting.
                if (other != null && other != self && GameAccess.MarkAvatarLevelAnimationDone(other))
                {
                    cleared++;
                }
            }

            if (cleared > 0)
            {
                Plugin.Log.LogInfo(string.Format("Joined mid-run: marked {0} player(s) as already in the {1} so the loading screen can finish.", cleared, Where(run.levelCurrent)));
            }
        }
    }
}
