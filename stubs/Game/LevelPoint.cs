/*
 * Stand-in for a navigation point of the level; Truck marks the points inside the truck.
 */
using UnityEngine;

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
}
