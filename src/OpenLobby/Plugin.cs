/*
 * Reads the user's settings into static config entries, starts the session log, and creates one
 * persistent hidden object that carries the controller and the HUD. Every frame the controller's
 * Update runs the player-limit and late-join ticks in one try block and the session-log tick in
 * another, so an exception in one group never stops the other. The controller also passes every
 * received Photon event to the session log's marker handler. Init must run before anything reads
 * the static entries, which are only null-forgiving placeholders until it binds them.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace Landafen.OpenLobby;

internal static class Plugin
{
    /// <summary>
    /// Name and Version are also written into the session log header.
    /// </summary>
    public const string Name = "Open Lobby", Version = "1.3.0";

    /// <summary>MorePlayersSimple sets the same player limit; with both installed this mod
    /// replaces it, so say so in the log.</summary>
    internal const string MorePlayersSimpleGuid = "dyxc666.MorePlayersSimple";

    /// <summary>
    /// Assigned first in Init; logging through it before Init throws a NullReferenceException.
    /// </summary>
    internal static ManualLogSource Log = null!;

    /// <summary>
    /// Both are limited to 1–20 by the acceptable range given in Init.
    /// </summary>
    internal static ConfigEntry<int> PrivateMaxPlayers = null!, PublicMaxPlayers = null!;

    internal static ConfigEntry<bool> LateJoinEnabled = null!, LateJoinInTruck = null!,
        LateJoinInShop = null!;

    internal static ConfigEntry<bool> ShowLobbyInfo = null!, ShowDuringLevels = null!;

    internal static ConfigEntry<InfoCorner> LobbyInfoCorner = null!;

    internal static ConfigEntry<int> KeepSessionLogs = null!;

    internal static ConfigEntry<KeyCode> LogMarkerKey = null!;

    /// <summary>
    /// Three states: null means not checked yet, and true or false is the cached result.
    /// </summary>
    private static bool? morePlayersSimpleLoaded;

    /// <summary>Whether MorePlayersSimple is installed too. Checked at first use rather than at
    /// startup so it doesn't matter which of the two sorts earlier in BepInEx's plugin list.</summary>
    internal static bool MorePlayersSimpleLoaded
    {
        get
        {
            // While the plugin list is still null the cache stays null, so the check is tried
            // again on the next read and the warning is logged at most once.
            if (morePlayersSimpleLoaded == null && Chainloader.PluginInfos != null)
            {
                morePlayersSimpleLoaded = Chainloader.PluginInfos.ContainsKey(MorePlayersSimpleGuid);
                if (morePlayersSimpleLoaded.Value)
                {
                    Log.LogWarning("MorePlayersSimple is also installed. Open Lobby replaces it; " +
                        "turn MorePlayersSimple off so only one mod controls the player limit.");
                }
            }
            // Comparing with true turns a still-unchecked null into false.
            return morePlayersSimpleLoaded == true;
        }
    }

    internal static void Init(ModuleConfig Config, ManualLogSource Logger)
    {
        Log = Logger;

        // Every Bind here has to come before SessionLog.Start below, which reads KeepSessionLogs
        // and writes LogMarkerKey into the header.
        PrivateMaxPlayers = Config.Bind("Player Limit", "Private Lobby Max Players", 20,
            new ConfigDescription(
                "Most players allowed in a private (invite) lobby. " +
                "Applied when a lobby is created, so host again after changing it.",
                new AcceptableValueRange<int>(1, 20)));
        PublicMaxPlayers = Config.Bind("Player Limit", "Public Lobby Max Players", 20,
            new ConfigDescription(
                "Most players allowed in a public (server list) lobby. " +
                "Applied when a lobby is created, so host again after changing it.",
                new AcceptableValueRange<int>(1, 20)));

        LateJoinEnabled = Config.Bind("Late Join", "Enabled", true,
            "Let friends join a run that's already started, while the crew is in the truck or the shop. " +
            "Only the host's setting matters for opening the lobby.");
        LateJoinInTruck = Config.Bind("Late Join", "Allow In Truck", true,
            "Allow joining while the crew is in the truck between levels.");
        LateJoinInShop = Config.Bind("Late Join", "Allow In Shop", true,
            "Allow joining while the crew is in the shop. When someone joins there, the shop reloads " +
            "for everyone so they can load in: it restocks, and items not yet bought (on the checkout " +
            "too) are gone. Turn it off to only allow joining in the truck.");

        ShowLobbyInfo = Config.Bind("Lobby Info", "Show Lobby Info", true,
            "Show a small box with the player count, the real Steam lobby limit " +
            "and whether friends can join right now.");
        ShowDuringLevels = Config.Bind("Lobby Info", "Show Outside Lobby Menu", false,
            "Also show the box in the truck, the shop and levels. Off by default so it only " +
            "shows in the lobby menu before the game starts.");
        LobbyInfoCorner = Config.Bind("Lobby Info", "Corner", InfoCorner.TopLeft,
            "Which corner of the screen the box goes in.");

        KeepSessionLogs = Config.Bind("Session Logs", "Keep Logs", 10,
            new ConfigDescription(
                "Keep a log of each game session (everything the game and mods log, with times) in " +
                "BepInEx\\Landafen\\logs, and keep this many. BepInEx's own LogOutput.log is replaced " +
                "every time the game starts. 0 turns it off. Applies the next time the game starts.",
                new AcceptableValueRange<int>(0, 50)));
        LogMarkerKey = Config.Bind("Session Logs", "Marker Key", KeyCode.F10,
            "Press this when something goes wrong: it marks the moment in your session log and in " +
            "the logs of everyone else in the game who has Landafen.");

        // Started before the components are added, so whatever they log from their first frame
        // already reaches the session file.
        SessionLog.Start();

        var obj = new GameObject("Landafen Open Lobby");
        // Keeps the object, and with it both components, alive across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(obj);
        obj.hideFlags = HideFlags.HideAndDontSave;
        // AddComponent runs Awake at once, so Instance is set and the event handler is registered
        // before Init returns.
        obj.AddComponent<OpenLobbyController>();
        obj.AddComponent<OpenLobbyHud>();

        Log.LogInfo($"Private lobby limit {PrivateMaxPlayers.Value}, public lobby limit {PublicMaxPlayers.Value}, " +
            "late join " + (LateJoinEnabled.Value ?
                $"on (truck: {LateJoinInTruck.Value}, shop: {LateJoinInShop.Value})" : "off") + ".");
    }
}

/// <summary>Pulls the lobby size to the chosen limits and decides whether others can still join.</summary>
internal sealed class OpenLobbyController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so the most recently created controller wins.
    /// </summary>
    internal static OpenLobbyController? Instance;

    void Awake()
    {
        Instance = this;
        // OnDestroy builds an equal delegate from the static method group, so the same handler is
        // removed.
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    }

    void OnDestroy() => PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;

    static void OnEvent(ExitGames.Client.Photon.EventData photonEvent)
    {
        // Catching here keeps a malformed event from throwing back into Photon's event dispatch.
        try { SessionLog.OnEvent(photonEvent); }
        catch (Exception e) { Plugin.Log.LogError($"Network message error: {e}"); }
    }

    void Update()
    {
        // The order is fixed: player limit, then the host tick, then the client tick. An exception
        // in an earlier call skips the later ones for that frame only.
        try
        {
            PlayerLimit.Tick();
            LateJoin.HostTick();
            LateJoin.ClientTick();
        }
        catch (Exception e) { Plugin.Log.LogError($"Update error: {e}"); }

        try { SessionLog.Tick(); }
        catch (Exception e) { Plugin.Log.LogError($"Session log error: {e}"); }
    }
}
