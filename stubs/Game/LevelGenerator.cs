/*
 * Stand-in for the level generator: whether the level has been generated, and the prefabs of the
 * parts every player needs.
 */
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public GameObject PlayerDeathHeadPrefab;
    public GameObject PlayerTumblePrefab;

    void Awake() => Instance = this;
}
