/*
 * Stand-in for the game's item component on a shop item's prefab: the Item asset it sells.
 */
using UnityEngine;

public class ItemAttributes : MonoBehaviour
{
    public Item item;
}
