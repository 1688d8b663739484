/*
 * Stand-in for the shop: the private shopping list of items in the checkout.
 */
using System.Collections.Generic;
using UnityEngine;

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    internal List<ItemAttributes> shoppingList = new();

    void Awake() => instance = this;
}
