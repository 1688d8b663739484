/*
 * Stand-in for the game's asset manager: where objects turned off between uses are parked.
 */
using UnityEngine;

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;

    Vector3 physDisabledPosition = new(0f, -500f, 0f);

    void Awake() => instance = this;
}
