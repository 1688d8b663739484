/*
 * Clones the vanilla medium cart's prefab, Item and Value assets into a hidden template, renames
 * the copy, scales its price, attaches MultiplierCartBehaviour and registers it with REPOLib as an
 * extra shop item. Init must run first. It stores the logger and binds the three settings that
 * RegisterCart and the behaviour read, then calls RegisterCart once. The behaviour reads
 * ValueMultiplier and KeepBonus live every frame, while PriceMultiplier is applied only here, at
 * registration.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Landafen.MultiplierCart;

/// <summary>
/// Adds a second medium cart to the shop that costs more and boosts the value of valuables while they are inside it.
///
/// It is a copy of the vanilla cart at Resources/Items/Item Cart Medium with its own Item and Value assets, so the
/// vanilla cart keeps its vanilla price and behaviour. The boosting is done by MultiplierCartBehaviour on the copy.
/// </summary>
internal static class Plugin
{
    public const string Guid = "MultiplierCart";
    public const string Name = "Multiplier Cart";
    /// <summary>
    /// Version is also printed in the load message at the end of RegisterCart.
    /// </summary>
    public const string Version = "1.0.0";

    // Path of the vanilla cart inside the game's Resources.
    private const string VanillaCartPath = "Items/Item Cart Medium";

    // The shop item is registered under this unique name so the cart types can be told apart.
    internal const string CartName = "Item Cart Multiplier";

    internal static ManualLogSource Log;

    internal static ConfigEntry<float> ValueMultiplier;
    internal static ConfigEntry<bool> KeepBonus;
    /// <summary>
    /// Read once in RegisterCart, so a changed value only shows after the item is registered again
    /// on the next start.
    /// </summary>
    internal static ConfigEntry<float> PriceMultiplier;

    internal static void Init(ModuleConfig Config, ManualLogSource Logger)
    {
        Log = Logger;

        // The acceptable range keeps the multiplier between 1 and 10, and at exactly 1 the
        // behaviour skips scaling altogether.
        ValueMultiplier = Config.Bind("Value", "Value Multiplier", 2f,
            new ConfigDescription("Valuables inside the cart are worth this many times their value. Everyone in the lobby should use the same setting.",
                new AcceptableValueRange<float>(1f, 10f)));
        KeepBonus = Config.Bind("Value", "Keep Bonus After Removal", false,
            "Off: the bonus only lasts while the valuable is in the cart, so extract with it inside. " +
            "On: a valuable is boosted once, the first time it enters, and keeps the bonus forever.");
        PriceMultiplier = Config.Bind("Shop", "Price Multiplier", 3f,
            new ConfigDescription("Price compared to the normal medium cart. Takes effect after restarting the game.",
                new AcceptableValueRange<float>(0.1f, 10f)));

        RegisterCart();
    }

    // The vanilla cart keeps its vanilla price and behaviour; this adds a second cart that is worth more and
    // boosts valuables inside it, as another item in the shop.
    private static void RegisterCart()
    {
        GameObject vanilla = Resources.Load<GameObject>(VanillaCartPath);
        if (vanilla == null)
        {
            Log.LogError("Could not find the vanilla cart at Resources/" + VanillaCartPath +
                         ". The Multiplier Cart was not added.");
            return;
        }

        // Build the copy in a disabled holder so nothing in it starts running before it is registered.
        GameObject holder = new GameObject("MultiplierCart Templates");
        holder.SetActive(false);
        // HideAndDontSave and DontDestroyOnLoad keep the template from being unloaded with the
        // scene that was open when Init ran.
        holder.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(holder);

        GameObject cart = Object.Instantiate(vanilla, holder.transform);
        cart.name = CartName;

        ItemAttributes attributes = cart.GetComponent<ItemAttributes>();
        if (attributes == null || attributes.item == null)
        {
            Log.LogError("The vanilla cart has no ItemAttributes/Item. The Multiplier Cart was not added.");
            return;
        }

        // A clone of the vanilla Item, so the vanilla cart still points at the vanilla Item asset.
        Item item = Object.Instantiate(attributes.item);
        item.name = CartName;
        item.itemName = "Multiplier C.A.R.T.";
        item.itemNameLocalized = null;
        item.description = "Valuables inside this cart are worth more.";

        // The price is scaled on a copy of the Value asset, so the vanilla cart keeps its own price.
        if (item.value != null)
        {
            Value value = Object.Instantiate(item.value);
            // Example: with the default 3, a min of 10 and a max of 20 become 30 and 60. Without a
            // Value asset the copy keeps the vanilla reference and price.
            value.valueMin *= PriceMultiplier.Value;
            value.valueMax *= PriceMultiplier.Value;
            item.value = value;
        }
        attributes.item = item;

        // Added to the template before registration, so the behaviour is part of the registered
        // prefab, and the vanilla cart never gets it.
        cart.AddComponent<MultiplierCartBehaviour>();

        // Registers the clone's ItemAttributes, whose item now points at the cloned Item and its
        // scaled Value.
        REPOLib.Modules.Items.RegisterItem(attributes);
        Log.LogInfo("Multiplier Cart " + Version + " loaded: registered \"" + item.itemName + "\".");
    }
}
