/*
 * Stand-in for the game's Steam lobby manager: HostLobby creates a lobby owned by this Steam user
 * with the game's player limit as its member limit; LockLobby and UnlockLobby say whether friends
 * can join it.
 */
using Steamworks;
using Steamworks.Data;
using UnityEngine;

public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;

    Lobby currentLobby;
    // Driver: whether the lobby is locked.
    public bool lobbyLocked;

    void Awake() => instance = this;

    public void HostLobby(bool _open)
    {
        currentLobby = StandIn.Steam.CreateLobby(SteamClient.SteamId, GameManager.instance.maxPlayers);
        lobbyLocked = false;
    }

    public void LockLobby() => lobbyLocked = true;

    public void UnlockLobby(bool _open) => lobbyLocked = false;
}
