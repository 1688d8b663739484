/*
 * Stand-in for the game's helper functions: multiplayer means being in a room; the host is the
 * master client, or the only player outside a room; whether the run is in a level and its money
 * (in thousands) are the driver's StandIn.Run.InLevel and StandIn.Run.Currency; the level's
 * points; whether it is in the shop or the lobby (the truck) is the name of RunManager's current
 * level; the lobby menu and the arenas are RunManager's levels; whether a text field takes the
 * keys; the avatar behind a network view id; input actions on their default keys; the nearest
 * enemy. Also the players, whether a level is a shop, a player's Steam id, and the save calls (the
 * save level and the save file kept by StatsManager).
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    // Set while a text field (chat, say) takes the keyboard.
    public static bool textInputActive;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => StandIn.Run.InLevel;
    public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.levelCurrent != null && RunManager.instance.levelCurrent.name == "Shop";
    public static bool RunIsLobby() => RunManager.instance != null && RunManager.instance.levelCurrent != null && RunManager.instance.levelCurrent.name == "Lobby";
    public static bool RunIsLobbyMenu() => RunManager.instance != null && RunManager.instance.levelCurrent != null && RunManager.instance.levelCurrent == RunManager.instance.levelLobbyMenu;
    public static bool IsLevelArena(Level level) => level != null && RunManager.instance != null && RunManager.instance.levelArena.Contains(level);
    public static bool IsLevelShop(Level level) => RunManager.instance != null && RunManager.instance.levelShop.Contains(level);
    public static List<PlayerAvatar> PlayerGetAll() => Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None).ToList();
    public static string PlayerGetSteamID(PlayerAvatar _player) => _player.steamID;
    public static void SaveFileSave()
    {
        if (StatsManager.instance != null) StatsManager.instance.saveFileWrites++;
    }
    public static void StatSetSaveLevel(int value)
    {
        if (StatsManager.instance != null) StatsManager.instance.saveLevel = value;
    }
    public static bool NoTextInputsActive() => !textInputActive;
    public static int StatGetRunCurrency() => StandIn.Run.Currency;

    public static List<LevelPoint> LevelPointsGetAll() => Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None).ToList();

    // The point furthest from the position, if it is at least minDistance away.
    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance) =>
        LevelPointsGetAll().Where(p => Vector3.Distance(p.transform.position, position) >= minDistance)
            .OrderByDescending(p => Vector3.Distance(p.transform.position, position)).FirstOrDefault();

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID)
    {
        var view = PhotonView.Find(photonID);
        return view == null ? null : view.GetComponent<PlayerAvatar>();
    }

    public static bool InputDown(InputKey key) => key switch
    {
        InputKey.Interact => Input.GetKeyDown(KeyCode.E),
        _ => false,
    };

    // The stand-in has no walls, so the line-of-sight check always passes.
    public static Enemy EnemyGetNearest(Vector3 position, float range, bool raycast)
    {
        Enemy nearest = null;
        foreach (var enemy in Object.FindObjectsByType<Enemy>(FindObjectsSortMode.None))
        {
            float distance = Vector3.Distance(position, enemy.transform.position);
            if (distance <= range) { range = distance; nearest = enemy; }
        }
        return nearest;
    }
}

namespace StandIn
{
    /// <summary>The driver's side of the run: whether it is in a level (not a lobby, shop or menu), and its money.</summary>
    public static class Run
    {
        public static bool InLevel;
        public static int Currency;
    }
}
