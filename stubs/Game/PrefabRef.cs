/*
 * Stand-in for the game's reference to a prefab: here it holds the prefab itself.
 */
using UnityEngine;

public class PrefabRef
{
    public GameObject Prefab;
}
