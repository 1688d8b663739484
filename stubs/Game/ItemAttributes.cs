/*
 * Stand-in for the game's item component on an item's prefab: the Item asset it sells and the
 * item's private instance name.
 */
using UnityEngine;

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    internal string instanceName;
}
