/*
 * Stand-in for the game's level asset: named, and compared by reference.
 */
using UnityEngine;

public class Level : ScriptableObject
{
}
