/*
 * Stand-in for the game's item asset: the names and description the shop shows and its price.
 */
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public string description;
    public Value value;
}
