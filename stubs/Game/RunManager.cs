/*
 * Stand-in for the game's run: the current level's name, the private restarting flag, and
 * ResetProgress, which forgets the run's purchases.
 */
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public string levelCurrent = "Lobby Menu";
    bool restarting;

    void Awake() => instance = this;

    public void ResetProgress()
    {
        if (StatsManager.instance != null) StatsManager.instance.items.Clear();
    }
}
