/*
 * Resolves private game fields into FieldRef delegates when the class's static fields are first
 * initialized. Ref logs and stores null for any field it can't find. Each helper checks both its
 * argument and its delegate, and falls back to a neutral value: false, null, 100 or −1 (all
 * layers). Callers therefore never throw on a missing field. RespawnSupported lets the respawn
 * feature check that all four fields it needs are present before it runs.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Landafen.HandsOffMyLoot;

/// <summary>
/// Every game field the mods here read or write directly, resolved ONCE at startup.
///
/// AccessTools.FieldRefAccess throws if the field isn't there. Here a missing field is logged
/// and turns ONE feature off instead of taking the whole pack with it.
/// </summary>
internal static class GameAccess
{
    /// <summary>
    /// Catching every exception means one bad field name only nulls its own delegate and doesn't
    /// stop the type initializer. A throw there would make every member of this class unusable.
    /// </summary>
    private static AccessTools.FieldRef<T, F> Ref<T, F>(string name) where T : class
    {
        try
        {
            return AccessTools.FieldRefAccess<T, F>(name);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Couldn't find " + typeof(T).Name + "." + name + " (game update?). The feature that needs it is turned off. " + e.Message);
            return null; // the helpers below null-check
        }
    }

    // ---- PlayerAvatar ----
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> avatarDisabled = Ref<PlayerAvatar, bool>("isDisabled");
    /// <summary>
    /// The death-head fields below work together: the avatar's head, then its physics object and
    /// its triggered flag.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerDeathHead> avatarDeathHead = Ref<PlayerAvatar, PlayerDeathHead>("playerDeathHead");

    // ---- PlayerDeathHead ----
    private static readonly AccessTools.FieldRef<PlayerDeathHead, PhysGrabObject> headPhysics = Ref<PlayerDeathHead, PhysGrabObject>("physGrabObject");
    private static readonly AccessTools.FieldRef<PlayerDeathHead, bool> headTriggered = Ref<PlayerDeathHead, bool>("triggered");

    // ---- PlayerHealth ----
    private static readonly AccessTools.FieldRef<PlayerHealth, int> maxHealth = Ref<PlayerHealth, int>("maxHealth");

    // ---- RunManager ----
    private static readonly AccessTools.FieldRef<RunManager, bool> restarting = Ref<RunManager, bool>("restarting");

    // ---- PhysGrabObject / PhysGrabber ----
    private static readonly AccessTools.FieldRef<PhysGrabObject, PlayerAvatar> lastPlayerGrabbing = Ref<PhysGrabObject, PlayerAvatar>("lastPlayerGrabbing");
    /// <summary>
    /// Read through GrabLayers, which returns the mask's raw int value.
    /// </summary>
    private static readonly AccessTools.FieldRef<PhysGrabber, LayerMask> grabMask = Ref<PhysGrabber, LayerMask>("mask");

    // ---- ShopManager ----
    private static readonly AccessTools.FieldRef<ShopManager, List<ItemAttributes>> shoppingList = Ref<ShopManager, List<ItemAttributes>>("shoppingList");

    // ---- ItemAttributes ----
    private static readonly AccessTools.FieldRef<ItemAttributes, string> instanceName = Ref<ItemAttributes, string>("instanceName");

    // ---- ItemUpgrade / ItemEquippable ----
    private static readonly AccessTools.FieldRef<ItemUpgrade, bool> upgradeDone = Ref<ItemUpgrade, bool>("upgradeDone");
    private static readonly AccessTools.FieldRef<ItemEquippable, bool> isEquipped = Ref<ItemEquippable, bool>("isEquipped");

    /// <summary>Which layers the grabber's grab pass will consider (-1, all layers, if the field is gone).</summary>
    internal static int GrabLayers(PhysGrabber grabber)
    {
        // −1 as an int has every bit set, so a missing mask means every layer is considered.
        return grabber == null || grabMask == null ? -1 : grabMask(grabber).value;
    }

    internal static bool RespawnSupported
    {
        // True only when all four fields used by IsDisabled, DeathHead, HeadPhysics and
        // HeadTriggered resolved.
        get { return avatarDisabled != null && avatarDeathHead != null && headPhysics != null && headTriggered != null; }
    }

    internal static bool IsDisabled(PlayerAvatar avatar)
    {
        // A missing field reads as "not disabled", just like a null avatar.
        return avatar != null && avatarDisabled != null && avatarDisabled(avatar);
    }

    internal static PlayerDeathHead DeathHead(PlayerAvatar avatar)
    {
        return avatar == null || avatarDeathHead == null ? null : avatarDeathHead(avatar);
    }

    internal static PhysGrabObject HeadPhysics(PlayerDeathHead head)
    {
        return head == null || headPhysics == null ? null : headPhysics(head);
    }

    internal static bool HeadTriggered(PlayerDeathHead head)
    {
        return head != null && headTriggered != null && headTriggered(head);
    }

    internal static int MaxHealth(PlayerHealth health)
    {
        // With no health object or no field this returns 100 rather than 0, so a caller never gets
        // a zero maximum.
        return health == null || maxHealth == null ? 100 : maxHealth(health);
    }

    internal static bool IsRestarting(RunManager manager)
    {
        return manager != null && restarting != null && restarting(manager);
    }

    internal static PlayerAvatar LastHolder(PhysGrabObject item)
    {
        return item == null || lastPlayerGrabbing == null ? null : lastPlayerGrabbing(item);
    }

    internal static List<ItemAttributes> ShoppingList(ShopManager shop)
    {
        // This returns the shop's own list, not a copy.
        return shop == null || shoppingList == null ? null : shoppingList(shop);
    }

    internal static string InstanceName(ItemAttributes item)
    {
        return item == null || instanceName == null ? null : instanceName(item);
    }

    internal static bool UpgradeDone(ItemUpgrade upgrade)
    {
        return upgrade != null && upgradeDone != null && upgradeDone(upgrade);
    }

    internal static bool IsEquipped(ItemEquippable item)
    {
        // The bool helpers all read false when either the object or the field is missing.
        return item != null && isEquipped != null && isEquipped(item);
    }
}
