/*
 * Stand-in for the game manager: the game mode (0 single player, 1 multiplayer).
 */
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public int gameMode;

    void Awake() => instance = this;

    public static bool Multiplayer() => instance != null && instance.gameMode == 1;
}
