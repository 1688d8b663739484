/*
 * Stand-in for the run's stats: the items the run owns, by instance name ("<item name>/<n>"); a
 * purchase adds one, a removal drops it.
 */
using System.Collections.Generic;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public readonly Dictionary<string, string> items = new();
    int bought;

    void Awake() => instance = this;

    public void ItemPurchase(string itemName) => items[itemName + "/" + ++bought] = itemName;

    public void ItemRemove(string instanceName) => items.Remove(instanceName);
}
