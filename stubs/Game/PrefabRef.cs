/*
 * Stand-in for the game's reference to a prefab: its resource path, and the prefab itself.
 */
using UnityEngine;

public class PrefabRef
{
    public string ResourcePath;
    public GameObject Prefab;
}
