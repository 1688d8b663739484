/*
 * Stand-in for the truck's safety spawn point, where things that fell out of the level return.
 */
using UnityEngine;

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    void Awake() => instance = this;
}
