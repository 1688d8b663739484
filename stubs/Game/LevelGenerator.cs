/*
 * Stand-in for the level generator: whether the level has been generated, the prefabs of the
 * parts every player needs, and the private loading state: the players whose modules, enemies and
 * spawn are ready, whether all players are ready, the nav mesh build state and whether it waits
 * for a sub-coroutine.
 */
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public GameObject PlayerDeathHeadPrefab;
    public GameObject PlayerTumblePrefab;
    List<Player> ModulesReadyPlayerList = new();
    List<Player> EnemyReadyPlayerList = new();
    List<Player> SpawnedReadyPlayerList = new();
    bool AllPlayersReady;
    int navMeshBuildState;
    bool waitingForSubCoroutine;

    void Awake() => Instance = this;
}
