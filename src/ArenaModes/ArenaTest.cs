/*
 * Runs a throwaway arena match from the lobby menu and returns everyone afterwards. Init adds a
 * button, Place moves it beside the settings button and shows it to the host only, and OpenPicker
 * and Confirm lead to Start. Start snapshots the purchased items, closes and hides the room,
 * points RunManager's private debugLevel at an arena for a single ChangeLevel, and sets Active and
 * ModeOverride. While Active, the save patches refuse to save, LeaveArenaPatch turns the next
 * level change out of the arena into a return to the lobby menu, and Tick ends the test on lost
 * host role or a non-arena level. Finish puts the items back, reopens the room as it was and clears
 * the state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace Landafen.ArenaModes;

/// <summary>
/// Dev-only: an "Arena" button on the lobby menu that sends the host's whole party
/// into an arena for a test, and brings everyone back afterwards.
/// </summary>
/// <remarks>
/// The arena level is forced through RunManager's debug level for the one
/// ChangeLevel call. While the test runs, saving is refused and the purchased
/// items are restored when it ends, so the run is left as it was. Leaving the
/// arena is redirected straight back to the lobby menu.
/// </remarks>
internal static class ArenaTest
{
    /// <summary>
    /// Set only by Start and cleared only by Finish; it gates the save patches and the leave
    /// redirect.
    /// </summary>
    internal static bool Active { get; private set; }

    /// <summary>
    /// The mode the arena about to be generated plays, overriding the random pick;
    /// cleared when the test finishes.
    /// </summary>
    internal static ArenaMode? ModeOverride { get; private set; }
    /// <summary>
    /// Snapshot of ItemManager.purchasedItems taken at Start into a new list, so purchases in the
    /// arena don't change it; null when there was no ItemManager.
    /// </summary>
    private static List<Item> savedItems;
    /// <summary>
    /// Whether the room was open and listed at Start, so Finish can put both back.
    /// </summary>
    private static bool roomWasOpen, roomWasVisible;
    private static readonly Color Accent = new(1f, 0.55f, 0.1f);
    private static readonly AccessTools.FieldRef<RunManager, Level> debugLevel = AccessTools.FieldRefAccess<RunManager, Level>("debugLevel");

    internal static void Init()
    {
        MenuAPI.AddElementToLobbyMenu(parent =>
        {
            var button = MenuAPI.CreateREPOButton("Arena", OpenPicker, parent, new Vector2(280f, 60f));
            // Positioning is deferred to a coroutine because the lobby layout isn't final when the
            // element is created.
            LandafenPlugin.Instance.StartCoroutine(Place(parent, button));
        });
    }

    /// <summary>
    /// MenuLib's lobby menu only offers vertical centering, so a new button lands
    /// below the column's existing ones. After the layout has run, find the
    /// Landafen settings button and step next to it instead: same baseline, one
    /// label-width away. The button is shown to the host only.
    /// </summary>
    private static IEnumerator Place(Transform parent, REPOButton ours)
    {
        // Two frames, so MenuLib's layout has settled before positions are read.
        yield return null;
        yield return null;
        if (ours == null || parent == null)
        {
            yield break;
        }
        // Matched on the trimmed label text; with no such button the new one stays where MenuLib
        // put it.
        var anchor = parent.GetComponentsInChildren<REPOButton>(true)
            .FirstOrDefault(b => b != ours && b.labelTMP != null && b.labelTMP.text.Trim() == "Landafen");
        if (anchor != null)
        {
            var anchorPos = anchor.rectTransform.localPosition;
            // x is the anchor's x plus its label width plus 24; y and z are the anchor's.
            ours.rectTransform.localPosition = new Vector3(
                anchorPos.x + anchor.GetLabelSize().x + 24f, anchorPos.y, anchorPos.z);
        }
        // Visibility is decided once, when the menu is built; OpenPicker checks the host role
        // again on click.
        ours.gameObject.SetActive(PhotonNetwork.IsMasterClient);
    }

    private static void OpenPicker()
    {
        if (!PhotonNetwork.IsMasterClient)
        {
            MenuAPI.OpenPopup("Arena", Accent, "Only the host can start an arena game.", () => { }, null);
            return;
        }

        var page = MenuAPI.CreateREPOPopupPage("Arena", REPOPopupPage.PresetSide.Left, false, true, 0f);
        page.AddElement(parent =>
        {
            MenuAPI.CreateREPOButton("Back", () => page.ClosePage(true), parent, new Vector2(66f, 18f));
        });
        foreach (var mode in new[] { ArenaMode.Sumo, ArenaMode.HotPotato, ArenaMode.ColorDrop, ArenaMode.Shootout, ArenaMode.BatterUp, ArenaMode.Classic, ArenaMode.Random })
        {
            var m = mode;
            // Random has no title of its own; every other mode uses its title as the label.
            string label = m == ArenaMode.Random ? "Random" : Modes.Title(m);
            page.AddElementToScrollView(sv => MenuAPI.CreateREPOButton(label, () => Confirm(m, label), sv).rectTransform, 0f, 0f);
        }
        page.OpenPage(false);
    }

    private static void Confirm(ArenaMode mode, string label)
    {
        // Only a warning; Start still runs with fewer than two players.
        string lonely = SemiFunc.PlayerGetAll().Count < 2 ? " It needs at least 2 players; alone, the arena just ends." : "";
        MenuAPI.OpenPopup(
            "Play " + label + "?", Accent,
            "Everyone goes to the arena now. When it's over you all come back to this lobby. Your run and save aren't changed." + lonely,
            () => Start(mode), null);
    }

    internal static void Start(ArenaMode mode)
    {
        var runManager = RunManager.instance;
        // Starts only from the lobby menu, only on the host, and never while a test is already
        // running.
        if (runManager == null || runManager.levelCurrent != runManager.levelLobbyMenu || !PhotonNetwork.IsMasterClient || Active)
        {
            return;
        }

        // Any arena works, with one that isn't a race preferred.
        var arenaLevel = (
            runManager.levelArena?.FirstOrDefault(l => l != null && l.name.IndexOf("race", StringComparison.OrdinalIgnoreCase) < 0)
            ??
            runManager.levelArena?.FirstOrDefault(l => l != null)
        );
        // Reached when neither lookup found a non-null arena, including when levelArena itself is
        // null.
        if (arenaLevel == null)
        {
            Plugin.Log.LogWarning("Arena test: the game has no arena level.");
            return;
        }
        Plugin.Log.LogInfo($"Arena test: {mode} in {arenaLevel.name} (arena levels: {string.Join(", ", runManager.levelArena.Where(l => l != null).Select(l => l.name))}).");

        Active = true;
        ModeOverride = mode;
        savedItems = ItemManager.instance != null ? new List<Item>(ItemManager.instance.purchasedItems) : null;
        // Closes and hides the room so no one joins during the test; Finish opens it again.
        (roomWasOpen, roomWasVisible) = (PhotonNetwork.CurrentRoom.IsOpen, PhotonNetwork.CurrentRoom.IsVisible);
        PhotonNetwork.SetRoomOpen(false);
        PhotonNetwork.CurrentRoom.IsVisible = false;
        SteamLobbyManager.instance?.LockLobby();
        // ChangeLevel picks up the debug level; the finally block clears it straight after, thrown
        // or not, so later level changes choose normally.
        debugLevel(runManager) = arenaLevel;
        try
        {
            runManager.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Arena test couldn't start: {e}");
            // Resets the flags and puts the items back after a failed start.
            Finish();
        }
        finally
        {
            debugLevel(runManager) = null;
        }
    }

    internal static void Finish()
    {
        // Calls after the first do nothing until the next Start.
        if (!Active)
        {
            return;
        }
        if (savedItems != null && ItemManager.instance != null)
        {
            // The purchased list is replaced by the snapshot, dropping anything bought in the
            // arena.
            ItemManager.instance.purchasedItems.Clear();
            ItemManager.instance.purchasedItems.AddRange(savedItems);
        }
        savedItems = null;
        PhotonNetwork.SetRoomOpen(roomWasOpen);
        if (PhotonNetwork.CurrentRoom != null) PhotonNetwork.CurrentRoom.IsVisible = roomWasVisible;
        if (roomWasOpen) SteamLobbyManager.instance?.UnlockLobby(false);
        Active = false;
        ModeOverride = null;
        Plugin.Log.LogInfo("Arena test over: back in the lobby.");
    }

    /// <summary>
    /// Ends the test when this client stops being the host, or when a generated
    /// level is no longer an arena.
    /// </summary>
    internal static void Tick()
    {
        if (!Active)
        {
            return;
        }
        var runManager = RunManager.instance;
        // Counts as in the arena while a mode arena is live, while no level is set, or when the
        // current level is an arena.
        bool inArena = runManager != null &&
            (Modes.Arena != null ||
            runManager.levelCurrent == null ||
            SemiFunc.IsLevelArena(runManager.levelCurrent));
        // Read as !host || (!inArena && generated): losing the host role ends the test at once,
        // while a non-arena level ends it only once its generation has finished.
        if (!PhotonNetwork.IsMasterClient || !inArena && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated)
        {
            Finish();
        }
    }

    /// <summary>
    /// Leaving the test arena goes straight back to the lobby menu, with the
    /// purchased items put back first.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
    internal static class LeaveArenaPatch
    {
        /// <summary>
        /// Runs before other ChangeLevel prefixes, so they see the rewritten arguments and level.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(RunManager __instance, ref bool __1, ref RunManager.ChangeLevelType __2, out bool __state)
        {
            __state = false;
            if (Active && __instance.levelCurrent != null && SemiFunc.IsLevelArena(__instance.levelCurrent))
            {
                // Rewrites this change into a lobby-menu change and sets the current level to the
                // lobby menu before the game's ChangeLevel runs.
                __1 = false;
                __2 = RunManager.ChangeLevelType.LobbyMenu;
                __instance.levelCurrent = __instance.levelLobbyMenu;
                // Items go back before the change, not only in Finish after it.
                if (savedItems != null && ItemManager.instance != null)
                {
                    ItemManager.instance.purchasedItems.Clear();
                    ItemManager.instance.purchasedItems.AddRange(savedItems);
                }
                __state = true;
            }
        }

        private static Exception Finalizer(bool __state, Exception __exception)
        {
            if (__state)
            {
                // Finish runs after ChangeLevel even when it threw, and only for a redirected
                // call.
                Finish();
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(SemiFunc), "SaveFileSave")]
    internal static class NoSavePatch
    {
        /// <summary>
        /// Skipping SaveFileSave during the test leaves the saved run as it was.
        /// </summary>
        private static bool Prefix() => !Active;
    }

    [HarmonyPatch(typeof(SemiFunc), "StatSetSaveLevel")]
    internal static class NoSaveLevelPatch
    {
        /// <summary>
        /// The saved level stat is likewise left alone during the test.
        /// </summary>
        private static bool Prefix() => !Active;
    }
}
