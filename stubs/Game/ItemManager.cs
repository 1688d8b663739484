/*
 * Stand-in for the game's item manager: the items bought this run; ResetAllItems starts them over.
 */
using System.Collections.Generic;
using UnityEngine;

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;

    public List<Item> purchasedItems = new();

    void Awake() => instance = this;

    public void ResetAllItems() => purchasedItems.Clear();

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
