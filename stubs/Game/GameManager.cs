/*
 * Stand-in for the game manager: the game mode (0 single player, 1 multiplayer), the player limit
 * (what the game allows and what its network service allows at most) and whether the session is a
 * public one.
 */
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public int gameMode;
    public int maxPlayers = 6;
    public int maxPlayersPhoton = 20;
    // Set by the driver: a public (matchmade) session rather than a friends-only one.
    bool connectRandom;

    void Awake() => instance = this;

    public static bool Multiplayer() => instance != null && instance.gameMode == 1;

    public void SetMaxPlayers(int _maxPlayers) => maxPlayers = _maxPlayers;
}
