/*
 * Stand-in for the extraction point, also the shop's checkout: its Start, run by the engine when it
 * first comes to life; the first item of the shopping list, or all of them, is bought (a purchase
 * under its item name) and taken away.
 */
using UnityEngine;

public class ExtractionPoint : MonoBehaviour
{
    void Start() { }

    public void DestroyTheFirstPhysObjectsInShopList()
    {
        var list = ShopManager.instance.shoppingList;
        if (list.Count == 0) return;
        StatsManager.instance.ItemPurchase(list[0].item.itemName);
        Destroy(list[0].gameObject);
        list.RemoveAt(0);
    }

    public void DestroyAllPhysObjectsInShoppingList()
    {
        while (ShopManager.instance.shoppingList.Count > 0) DestroyTheFirstPhysObjectsInShopList();
    }
}
