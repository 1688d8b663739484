/*
 * Stand-in for the game's item asset: the names and description the shop shows and its price, its
 * type and the prefab it spawns from.
 */
using UnityEngine;

public class Item : ScriptableObject
{
    public enum ItemType { Other, Gun, Melee, Cart, Grenade }

    public string itemName;
    public string itemNameLocalized;
    public string description;
    public Value value;
    public ItemType itemType;
    public PrefabRef prefab;
}
