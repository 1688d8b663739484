/*
 * Stand-in for the shop's checkout: the first item of the shopping list, or all of them, is bought
 * (a purchase under its item name) and taken away.
 */
using UnityEngine;

public class ExtractionPoint : MonoBehaviour
{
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
