/*
 * Stand-in for the run's stats: the items the run owns, by instance name ("<item name>/<n>"); a
 * purchase adds one, a removal drops it. Also every item by name, each player's health and
 * permanent upgrades by Steam id, the saved level and how many times the save file was written.
 */
using System.Collections.Generic;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public readonly Dictionary<string, string> items = new();
    int bought;
    public Dictionary<string, Item> itemDictionary = new();
    public Dictionary<string, int> playerHealth = new();
    // Permanent upgrades: by upgrade, then by Steam id.
    public Dictionary<string, Dictionary<string, int>> playerUpgrades = new();
    public int saveLevel;
    public int saveFileWrites;

    void Awake() => instance = this;

    public void ItemPurchase(string itemName) => items[itemName + "/" + ++bought] = itemName;

    public void ItemRemove(string instanceName) => items.Remove(instanceName);

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
