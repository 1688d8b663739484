/*
 * Binds the Multiplier Cart settings and registers a new shop item built from a copy of the game's
 * medium cart. RegisterCart loads the medium cart prefab and clones it under an inactive hidden
 * holder. It then clones the Item data with a new name, description and scaled price, attaches
 * MultiplierCartBehaviour and hands the result to REPOLib's item registry. If any needed piece is
 * absent, it logs an error and registers nothing.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using REPOLib.Modules;
using MenuLib;
using MenuLib.MonoBehaviors;
using MenuLib.Structs;
using ExitGames.Client.Photon;
using Landafen.Core;
using Landafen.MultiplierCart;

namespace Landafen.MultiplierCart;

internal static class Plugin
{
    public const string Guid = "MultiplierCart";
    public const string Name = "Multiplier Cart";
    public const string Version = "1.0.0";

    private const string VanillaCartPath = "Items/Item Cart Medium";
    internal const string CartName = "Item Cart Multiplier";

    internal static ManualLogSource Log;

    internal static ConfigEntry<float> ValueMultiplier;
    internal static ConfigEntry<bool> KeepBonus;
    internal static ConfigEntry<float> PriceMultiplier;

    internal static void Init(ModuleConfig Config, ManualLogSource Logger)
    {
        Log = Logger;

        ValueMultiplier = Config.Bind(
            "Value",
            "Value Multiplier",
            2f,
            new ConfigDescription(
                "Valuables inside the cart are worth this many times their value. Everyone in the lobby should use the same setting.",
                new AcceptableValueRange<float>(1f, 10f)));

        // Read every frame by MultiplierCartBehaviour, so a change affects the next valuable that
        // enters.
        KeepBonus = Config.Bind(
            "Value",
            "Keep Bonus After Removal",
            false,
            "Off: the bonus only lasts while the valuable is in the cart, so extract with it inside. " +
            "On: a valuable is boosted once, the first time it enters, and keeps the bonus forever.");

        // Read only once, inside RegisterCart, which is why the description asks for a restart.
        PriceMultiplier = Config.Bind(
            "Shop",
            "Price Multiplier",
            3f,
            new ConfigDescription(
                "Price compared to the normal medium cart. Takes effect after restarting the game.",
                new AcceptableValueRange<float>(0.1f, 10f)));

        RegisterCart();
    }

    // Copies the game's medium cart rather than handmaking one. The copy is held
    // inactive in a hidden holder.
    private static void RegisterCart()
    {
        var source = Resources.Load<GameObject>(VanillaCartPath);
        if (source == null)
        {
            Log.LogError($"Could not find the vanilla cart at Resources/{VanillaCartPath}. The Multiplier Cart was not added.");
            return;
        }

        var holder = new GameObject("MultiplierCart Templates");
        // The holder is inactive before the clone is parented to it, so the copied cart's
        // components never start up as a live scene object. DontDestroyOnLoad keeps the template
        // across scene loads.
        holder.SetActive(false);
        holder.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(holder);

        var cart = Object.Instantiate(source, holder.transform);
        cart.name = CartName;

        var attributes = cart.GetComponent<ItemAttributes>();
        if (attributes == null || attributes.item == null)
        {
            Log.LogError("The vanilla cart has no ItemAttributes/Item. The Multiplier Cart was not added.");
            return;
        }

        // The Item asset is cloned rather than edited, so the vanilla medium cart keeps its own
        // name and price.
        var item = Object.Instantiate(attributes.item);
        item.name = CartName;
        item.itemName = "Multiplier C.A.R.T.";
        // Cleared so the medium cart's localized name is not carried over with the copy.
        item.itemNameLocalized = null;
        item.description = "Valuables inside this cart are worth more.";

        if (item.value != null)
        {
            // The value asset is cloned too, because scaling the shared one would also change the
            // vanilla cart's price. Example: a range of 10 to 20 at multiplier 3 becomes 30 to 60.
            var priced = Object.Instantiate(item.value);
            priced.valueMin *= PriceMultiplier.Value;
            priced.valueMax *= PriceMultiplier.Value;
            item.value = priced;
        }

        attributes.item = item;

        // The script reads its multiplier live, so the settings menu can change it in the lobby.
        cart.AddComponent<MultiplierCartBehaviour>();

        // Reached only after every step above has succeeded.
        Items.RegisterItem(attributes);
        Log.LogInfo($"Multiplier Cart {Version} loaded: registered \"{item.itemName}\".");
    }
}
