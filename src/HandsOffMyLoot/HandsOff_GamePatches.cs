/*
 * Harmony patches that hook the game's buying, pick-up, use and run-reset methods and pass each
 * event to Ownership. Each checkout method is bracketed by a prefix that calls CheckoutStarting
 * and a postfix that calls CheckoutDone. Errors are caught and logged so a mod fault does not
 * abort the game's own method, and the lock prefixes return true on error so the original still
 * runs.
 */
using System;
using HarmonyLib;

namespace Landafen.HandsOffMyLoot;

/// <summary>Buying: the checkout moments and every purchase.</summary>
[HarmonyPatch]
internal static class OwnershipPurchasePatches
{
    // Checkout, one item at a time.
    [HarmonyPatch(typeof(ExtractionPoint), "DestroyTheFirstPhysObjectsInShopList"), HarmonyPrefix]
    static void CheckoutOneStarting() => Safe(() => Ownership.CheckoutStarting(one: true));
    /// <summary>
    /// A postfix runs after the original method returns, closing the bracket the prefix above
    /// opened.
    /// </summary>
    [HarmonyPatch(typeof(ExtractionPoint), "DestroyTheFirstPhysObjectsInShopList"), HarmonyPostfix]
    static void CheckoutOneDone() => Ownership.CheckoutDone();

    // Checkout, all at once.
    [HarmonyPatch(typeof(ExtractionPoint), "DestroyAllPhysObjectsInShoppingList"), HarmonyPrefix]
    static void CheckoutAllStarting() => Safe(() => Ownership.CheckoutStarting(one: false));
    [HarmonyPatch(typeof(ExtractionPoint), "DestroyAllPhysObjectsInShoppingList"), HarmonyPostfix]
    static void CheckoutAllDone() => Ownership.CheckoutDone();

    // Every purchase, with the item name.
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.ItemPurchase)), HarmonyPrefix]
    static void Bought(string itemName) => Safe(() => Ownership.ItemBought(itemName));

    // Pick-up, after the grab has been announced.
    [HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabPlayerAddRPC)), HarmonyPostfix]
    static void Grabbed(PhysGrabObject __instance, int photonViewID)
        => Safe(() => Ownership.ItemGrabbed(__instance, photonViewID));

    /// <summary>
    /// Runs the action and logs then swallows any exception, so the patched game method carries on;
    /// the lock patches below share it.
    /// </summary>
    internal static void Safe(Action action)
    {
        try { action(); }
        catch (Exception exception) { Plugin.Log.LogError($"Buyer owns it: {exception}"); }
    }
}

/// <summary>Possession: who may grab and use an item, and the names items are tagged with.</summary>
[HarmonyPatch]
internal static class OwnershipLockPatches
{
    // Naming runs on every client; the instance name says which item it is.
    [HarmonyPatch(typeof(PunManager), nameof(PunManager.SetItemNameLOGIC)), HarmonyPostfix]
    static void ItemNamed(string _name, int photonViewID)
        => OwnershipPurchasePatches.Safe(() => Ownership.ItemNamed(_name, photonViewID));

    // The item is gone from the run; forget it.
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.ItemRemove)), HarmonyPostfix]
    static void ItemRemoved(string instanceName)
        => OwnershipPurchasePatches.Safe(() => Ownership.ItemRemoved(instanceName));

    // An upgrade being used up.
    [HarmonyPatch(typeof(ItemUpgrade), nameof(ItemUpgrade.PlayerUpgrade)), HarmonyPrefix]
    static void UpgradeStarting(ItemUpgrade __instance, out bool __state)
        => __state = GameAccess.UpgradeDone(__instance);
    /// <summary>
    /// The prefix stores in __state whether the upgrade was already done before PlayerUpgrade ran,
    /// and Harmony hands that value to this postfix.
    /// </summary>
    [HarmonyPatch(typeof(ItemUpgrade), nameof(ItemUpgrade.PlayerUpgrade)), HarmonyPostfix]
    static void UpgradeDone(ItemUpgrade __instance, bool __state)
    {
        // Only a change from not done to done is reported: false before and true after calls
        // UpgradeUsed, while true before skips it, so one upgrade is never reported twice.
        if (__state || !GameAccess.UpgradeDone(__instance)) return;
        OwnershipPurchasePatches.Safe(() => Ownership.UpgradeUsed(__instance));
    }

    /// <summary>
    /// Ownership data is cleared when the run's progress resets.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ResetProgress)), HarmonyPostfix]
    static void RunReset() => OwnershipPurchasePatches.Safe(Ownership.ResetRun);

    // Grabbing a locked item.
    [HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabStartedRPC)), HarmonyPrefix]
    static bool GrabStarting(PhysGrabObject __instance, int playerPhotonID)
    {
        // A Harmony prefix returning false skips GrabStartedRPC, so the grab does not start.
        try { return Ownership.AllowGrab(__instance, playerPhotonID); }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"Buyer owns it (grab): {exception}");
            // On error the grab is allowed, so a fault in the check never locks an item.
            return true;
        }
    }

    // A player pressing use on an item.
    [HarmonyPatch(typeof(ItemToggle), nameof(ItemToggle.ToggleItem)), HarmonyPrefix]
    static bool TogglePressed(ItemToggle __instance, bool toggle, int player)
    {
        try
        {
            // mine is true only when a real player (not -1) matches the local avatar's view id.
            bool mine = player != -1 && player == Ownership.LocalAvatarViewId();
            return Ownership.AllowToggle(__instance, toggle, player, mine);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"Buyer owns it (use): {exception}");
            return true;
        }
    }

    // Applying a toggle.
    [HarmonyPatch(typeof(ItemToggle), nameof(ItemToggle.ToggleItemLogic)), HarmonyPrefix]
    static bool ToggleApplying(ItemToggle __instance, bool toggle, int player)
    {
        try
        {
            // Applying always passes mine as false, unlike the press check above.
            return Ownership.AllowToggle(__instance, toggle, player, false);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"Buyer owns it (use): {exception}");
            return true;
        }
    }
}
