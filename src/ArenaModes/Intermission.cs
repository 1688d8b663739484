/*
 * Runs an arena round between the shop and the truck, driven only on the host. When the host
 * leaves the shop, the ChangeLevel prefix checks ShouldStart, snapshots purchased items and player
 * health, and points RunManager's debugLevel at an arena. The finalizer clears debugLevel and sets
 * the phase to InArena only if the change really landed in an arena. Tick awards the winner once
 * the arena reaches state 8. Leaving the arena awards if that hasn't happened yet, restores the
 * snapshot, and forces the lobby level; the winner's picks reach every peer through the "win"
 * message that OnWin handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using static Landafen.ArenaModes.Plugin;

namespace Landafen.ArenaModes;

// An arena match every few levels, between the shop and the truck. The winner gets random
// permanent upgrades. Nothing is saved to disk while in the arena, and the bought items and
// health are put back afterwards.
internal static class Intermission
{
    /// <summary>
    /// Moves None, then Going (set in the prefix), then InArena (set in the finalizer); every
    /// failure path returns it to None through Clear.
    /// </summary>
    internal enum Phase
    {
        None,
        Going,
        InArena
    }

    /// <summary>
    /// Passed from Prefix to Finalizer through __state so the finalizer knows whether it forced a
    /// level and which one.
    /// </summary>
    internal enum Step
    {
        None,
        Go,
        Leave
    }

    /// <summary>
    /// Reference to RunManager's private debugLevel field; assigning it is how both directions
    /// force the next level, and Finalizer sets it back to null.
    /// </summary>
    private static readonly AccessTools.FieldRef<RunManager, Level> debugLevel =
        AccessTools.FieldRefAccess<RunManager, Level>("debugLevel");
    private static readonly AccessTools.FieldRef<Arena, PlayerAvatar> winnerPlayer =
        AccessTools.FieldRefAccess<Arena, PlayerAvatar>("winnerPlayer");

    /// <summary>
    /// The levelsCompleted count of the last round that started, so a second shop exit at the same
    /// count cannot start another. It starts at -1 so no real count matches it, and Clear leaves it
    /// alone, so an aborted round is not retried for that count.
    /// </summary>
    private static int playedAfterLevel = -1;

    private static Phase phase;
    private static bool awarded;
    private static List<Item> savedItems;
    private static Dictionary<string, int> savedHealth;
    private static string healthWinner;

    internal static bool Running => phase != Phase.None;

    internal static ArenaMode? ModeOverride => phase == Phase.None ? null : BetweenMode.Value;

    /// <summary>
    /// OnWin's switch and Award's health check compare these strings exactly, so any rename must be
    /// made in all three places.
    /// </summary>
    private static readonly string[] Upgrades =
        ["Health", "Stamina", "Extra Jump", "Speed", "Strength", "Throw", "Range", "Tumble Launch"];

    /// <summary>
    /// Sets awarded first, so a round with no winner still counts as decided and is not retried. It
    /// shuffles by ordering on random keys and takes a clamped count: with WinnerUpgrades at 3 it
    /// gets three distinct names, and it never asks for more than the eight that exist.
    /// </summary>
    private static void Award()
    {
        awarded = true;
        var winner = Modes.Arena != null ? winnerPlayer(Modes.Arena) : null;
        if (winner == null)
        {
            Log.LogInfo("Minigame over: no winner, no upgrades.");
            return;
        }
        var steamId = SemiFunc.PlayerGetSteamID(winner);
        var count = Mathf.Clamp(WinnerUpgrades.Value, 0, Upgrades.Length);
        var picked = Upgrades.OrderBy(_ => UnityEngine.Random.value).Take(count).ToArray();
        Log.LogInfo($"Minigame over: {Modes.NameOf(winner)} wins " +
                    (picked.Length > 0 ? string.Join(", ", picked) : "nothing") + ".");
        // Remembered so PutBack keeps this player's extra health instead of rolling it back to the
        // snapshot.
        if (picked.Contains("Health")) healthWinner = steamId;
        // The arguments are the Steam ID, the name and the picked array, in the order OnWin reads
        // them.
        Net.Send("win", steamId, Modes.NameOf(winner), picked);
    }

    // Gives the winner the upgrades through PunManager's usual upgrade calls, and shows who won.
    internal static void OnWin(object[] args)
    {
        // Drops any message whose arguments are missing or of the wrong type.
        if (args.Length < 3 || args[0] is not string steamId || args[1] is not string name ||
            args[2] is not string[] picked) return;
        var punManager = PunManager.instance;
        foreach (var upgrade in picked)
        {
            // Without a PunManager or an ID, no upgrades are applied, but the win banner below is
            // still shown.
            if (punManager == null || string.IsNullOrEmpty(steamId)) break;
            // Each upgrade has its own try, so one failing call does not stop the rest.
            try
            {
                switch (upgrade)
                {
                    case "Health": punManager.UpgradePlayerHealth(steamId, 1); break;
                    case "Stamina": punManager.UpgradePlayerEnergy(steamId, 1); break;
                    case "Extra Jump": punManager.UpgradePlayerExtraJump(steamId, 1); break;
                    case "Speed": punManager.UpgradePlayerSprintSpeed(steamId, 1); break;
                    case "Strength": punManager.UpgradePlayerGrabStrength(steamId, 1); break;
                    case "Throw": punManager.UpgradePlayerThrowStrength(steamId, 1); break;
                    case "Range": punManager.UpgradePlayerGrabRange(steamId, 1); break;
                    case "Tumble Launch": punManager.UpgradePlayerTumbleLaunch(steamId, 1); break;
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Couldn't give the {upgrade} upgrade: {ex.Message}");
            }
        }
        var forMe = PlayerAvatar.instance != null && SemiFunc.PlayerGetSteamID(PlayerAvatar.instance) == steamId;
        // For example, ["Speed", "Range"] gives "\n+1 Speed   +1 Range"; an empty pick leaves the
        // second banner line empty.
        var lines = picked.Length == 0 ? "" : "\n+1 " + string.Join("   +1 ", picked);
        ModeHud.ShowRules(forMe ? "You win!" : name + " wins!",
            picked.Length == 0 ? "" : (forMe ? "Permanent upgrades:" : "Their permanent upgrades:") + lines);
    }

    /// <summary>
    /// Starts only on a Normal change out of the shop, with the feature on, no test active and at
    /// least two players. With every set to 3, levelsCompleted 6 passes, while 7 fails and so does
    /// 6 a second time. Max(1, …) keeps the modulo from dividing by zero.
    /// </summary>
    private static bool ShouldStart(RunManager run, RunManager.ChangeLevelType type)
    {
        if (!BetweenEnabled.Value || ArenaTest.Active || type != RunManager.ChangeLevelType.Normal) return false;
        if (run.levelCurrent == null || !SemiFunc.IsLevelShop(run.levelCurrent)) return false;
        var levels = run.levelsCompleted;
        var every = Mathf.Max(1, BetweenEvery.Value);
        return levels > 0 && levels % every == 0 && levels != playedAfterLevel &&
               SemiFunc.PlayerGetAll().Count >= 2;
    }

    // The game's arena, preferring one that isn't a race.
    private static Level PickArena(RunManager run) =>
        run.levelArena?.FirstOrDefault(l => l != null && l.name.IndexOf("race", StringComparison.OrdinalIgnoreCase) < 0) ??
        run.levelArena?.FirstOrDefault(l => l != null);

    /// <summary>
    /// Replaces the purchased-item list with the snapshot. It writes back each saved health entry
    /// and leaves players who were not in the snapshot untouched.
    /// </summary>
    private static void PutBack()
    {
        if (savedItems != null && ItemManager.instance != null)
        {
            ItemManager.instance.purchasedItems.Clear();
            ItemManager.instance.purchasedItems.AddRange(savedItems);
        }
        if (savedHealth != null && StatsManager.instance != null)
        {
            // The winner's health upgrade (+20) is kept.
            foreach (var entry in savedHealth)
                StatsManager.instance.playerHealth[entry.Key] = entry.Value + (entry.Key == healthWinner ? 20 : 0);
        }
    }

    /// <summary>
    /// Resets everything except playedAfterLevel.
    /// </summary>
    private static void Clear()
    {
        phase = Phase.None;
        savedItems = null;
        savedHealth = null;
        healthWinner = null;
        awarded = false;
    }

    // Awards the winner once the arena is decided, and clears the state when no longer host
    // or when the arena ended without the usual level change.
    internal static void Tick()
    {
        // Does nothing outside a round, and drops the round as soon as this client stops being the
        // host.
        if (phase == Phase.None) return;
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            Clear();
            return;
        }
        var run = RunManager.instance;
        if (phase == Phase.InArena)
        {
            // The ChangeLevel prefix also calls Award when it leaves the arena, so the awarded
            // flag keeps it to one call whichever comes first.
            if (Modes.Arena != null && Modes.State == 8 && !awarded) Award();
            // A fallback for leaving some other way. It clears only once level generation has
            // finished, the arena object is gone, and the current level is not an arena.
            if ((run == null || run.levelCurrent != null && !SemiFunc.IsLevelArena(run.levelCurrent)) &&
                Modes.Arena == null && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated)
            {
                Log.LogWarning("Minigame state cleared: the arena ended without the usual level change.");
                Clear();
            }
        }
    }

    // Runs first, so the level is chosen before other patches see the change; the finalizer
    // clears the forced level whatever happens.
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
    internal static class ChangeLevelPatch
    {
        [HarmonyPriority(800)]
        private static void Prefix(RunManager __instance, ref bool __1, RunManager.ChangeLevelType __2,
            out Step __state)
        {
            // Stays None on every early return, so the finalizer leaves debugLevel alone.
            __state = Step.None;
            try
            {
                if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.IsMasterClient) return;
                if (phase == Phase.InArena && __instance.levelCurrent != null && SemiFunc.IsLevelArena(__instance.levelCurrent))
                {
                    // Restores the snapshot before the level changes, while the managers still
                    // hold the arena-time values.
                    if (!awarded) Award();
                    PutBack();
                    __1 = false;
                    debugLevel(__instance) = __instance.levelLobby;
                    __state = Step.Leave;
                    Log.LogInfo("Minigame over: on to the truck.");
                }
                else if (phase == Phase.None && ShouldStart(__instance, __2))
                {
                    var arena = PickArena(__instance);
                    if (arena == null)
                    {
                        Log.LogWarning("Minigame skipped: the game has no arena level.");
                        return;
                    }
                    // Recorded before anything can fail, so an error later in this block still
                    // blocks a retry at this level count.
                    playedAfterLevel = __instance.levelsCompleted;
                    // Both are copied into new collections, so later purchases or damage do not
                    // change the snapshot.
                    savedItems = ItemManager.instance != null ? new List<Item>(ItemManager.instance.purchasedItems) : null;
                    savedHealth = StatsManager.instance != null
                        ? new Dictionary<string, int>(StatsManager.instance.playerHealth)
                        : null;
                    healthWinner = null;
                    awarded = false;
                    phase = Phase.Going;
                    debugLevel(__instance) = arena;
                    __state = Step.Go;
                    Log.LogInfo($"Minigame time after level {__instance.levelsCompleted}: {arena.name}, mode setting {BetweenMode.Value}.");
                }
            }
            catch (Exception ex)
            {
                // After a failure the state is cleared and the normal level change continues.
                Log.LogError($"Minigame level change error (playing on normally): {ex}");
                __state = Step.None;
                Clear();
            }
        }

        /// <summary>
        /// Always resets debugLevel once a level was forced. After Go, the phase becomes InArena
        /// only if the call raised no exception and the current level is an arena; in every other
        /// case the round is cleared. It returns the exception unchanged, so nothing is swallowed.
        /// </summary>
        private static Exception Finalizer(RunManager __instance, Step __state, Exception __exception)
        {
            if (__state == Step.None) return __exception;
            debugLevel(__instance) = null;
            if (__state == Step.Leave) Clear();
            else if (__exception == null && __instance.levelCurrent != null && SemiFunc.IsLevelArena(__instance.levelCurrent))
                phase = Phase.InArena;
            else Clear();
            return __exception;
        }
    }

    // While going to the arena, the saved level is set to 2.
    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.StatSetSaveLevel))]
    internal static class SaveLevelPatch
    {
        private static void Prefix(ref int value)
        {
            // Going lasts only from the prefix to the finalizer of the same ChangeLevel call.
            if (phase == Phase.Going) value = 2;
        }
    }

    // Nothing is saved to disk while in the arena.
    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.SaveFileSave))]
    internal static class NoSavePatch
    {
        /// <summary>
        /// Returning false skips the game's save for the whole arena stay.
        /// </summary>
        private static bool Prefix() => phase != Phase.InArena;
    }
}
