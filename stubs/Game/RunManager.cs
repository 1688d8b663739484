/*
 * Stand-in for the game's run: the current level and the special levels (truck, shops, arenas,
 * menus), how many levels were completed, the private restarting flag and scene change state,
 * ResetProgress, which forgets the run's purchases, and ChangeLevel. A level change is a restart:
 * it picks the next level (the debug level when one is set, else the first shop for a shop change,
 * the lobby menu for a lobby menu change, the first arena after a failed run and the truck
 * otherwise), sets the save level for it, marks the run as restarting and on the next frame loads
 * the "Reload" scene, after which the restart is over.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, Shop, LobbyMenu }

    public static RunManager instance;
    public Level levelCurrent;
    public Level levelLobby, levelLobbyMenu, levelMainMenu, levelSplashScreen;
    public List<Level> levelShop = new();
    public List<Level> levelArena = new();
    public int levelsCompleted;
    bool restarting;
    bool waitToChangeScene;
    int sceneHandoffState;
    int sessionLeaveState;
    Level debugLevel;
    RunManagerPUN runManagerPUN;

    void Awake()
    {
        instance = this;
        runManagerPUN = GetComponent<RunManagerPUN>();
    }

    public void ResetProgress()
    {
        if (StatsManager.instance != null) StatsManager.instance.items.Clear();
    }

    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        levelCurrent = debugLevel != null ? debugLevel : _changeLevelType == ChangeLevelType.Shop ? levelShop[0]
            : _changeLevelType == ChangeLevelType.LobbyMenu ? levelLobbyMenu : _levelFailed ? levelArena[0] : levelLobby;
        // The level a saved run goes on from: the truck 2, a shop 1, any other 0.
        SemiFunc.StatSetSaveLevel(levelCurrent == levelLobby ? 2 : levelShop.Contains(levelCurrent) ? 1 : 0);
        restarting = true;
        StartCoroutine(Restart());
    }

    IEnumerator Restart()
    {
        yield return null;
        PhotonNetwork.LoadLevel("Reload");
        restarting = false;
    }
}
