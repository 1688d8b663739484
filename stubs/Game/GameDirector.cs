/*
 * Stand-in for the game director: the state the level is in.
 */
using UnityEngine;

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End }

    public static GameDirector instance;
    public gameState currentState;

    void Awake() => instance = this;
}
