/*
 * Stand-in for the game director: the state the level is in and the players in the game.
 */
using System.Collections.Generic;
using UnityEngine;

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End }

    public static GameDirector instance;
    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new();

    void Awake() => instance = this;
}
