/*
 * Stand-in for the game's price asset: the range a shop item's price is drawn from.
 */
using UnityEngine;

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}
