/*
 * Stand-in for the level generator: whether the level has been generated.
 */
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    void Awake() => Instance = this;
}
