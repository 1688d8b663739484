/*
 * Stand-in for the game's loading screen: whether its level animation has finished.
 */
using UnityEngine;

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;

    bool levelAnimationCompleted;

    void Awake() => instance = this;
}
