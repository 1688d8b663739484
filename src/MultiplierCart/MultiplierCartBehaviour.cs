/*
 * Every frame, rebuilds the set of priced valuables in this cart's private item list and
 * multiplies their stored dollar values. When a valuable leaves, or the cart is disabled, it
 * divides the multiplier back out, unless the boost was a permanent one. Per-cart sets track what
 * this cart boosted and what is in it now. Two static collections are shared by all multiplier
 * carts, so a valuable carries the bonus from at most one of them at a time. Cleanup then drops
 * destroyed valuables from the shared collections.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Landafen.MultiplierCart;

/// <summary>
/// Boosts valuables inside the cart. Only ever runs on the cart spawned from the copied shop item,
/// never on the vanilla cart, so valuables outside that cart are unaffected.
///
/// Each frame it finds the cart's items, works out which of them are valuables, and scales their value.
/// When a valuable leaves the cart the bonus is taken off again, unless the keep-bonus option is on.
/// </summary>
public class MultiplierCartBehaviour : MonoBehaviour
{
    private PhysGrabCart cart;
    /// <summary>
    /// Valuables this cart boosted in the default mode and must later revert; permanent boosts are
    /// never added here.
    /// </summary>
    private readonly HashSet<ValuableObject> mine = new HashSet<ValuableObject>();
    private readonly HashSet<ValuableObject> inside = new HashSet<ValuableObject>();

    private static readonly AccessTools.FieldRef<PhysGrabCart, List<PhysGrabObject>> ItemsInCart =
        AccessTools.FieldRefAccess<PhysGrabCart, List<PhysGrabObject>>("itemsInCart");
    private static readonly AccessTools.FieldRef<ValuableObject, float> ValueOriginal =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueOriginal");
    private static readonly AccessTools.FieldRef<ValuableObject, float> ValueCurrent =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
    private static readonly AccessTools.FieldRef<ValuableObject, bool> ValueSet =
        AccessTools.FieldRefAccess<ValuableObject, bool>("dollarValueSet");

    /// <summary>
    /// Shared across carts, this maps each currently boosted valuable to the factor it was scaled
    /// by, so Unboost divides by that factor even if the setting changed since. Example: if a
    /// valuable is boosted at 2 and the setting is then raised to 3, it is still scaled by 1/2 when
    /// it leaves.
    /// </summary>
    private static readonly Dictionary<ValuableObject, float> Boosted = new Dictionary<ValuableObject, float>();
    /// <summary>
    /// Valuables boosted in keep-bonus mode. Membership is permanent, so each is scaled at most
    /// once.
    /// </summary>
    private static readonly HashSet<ValuableObject> BoostedForever = new HashSet<ValuableObject>();

    private void Awake()
    {
        // Null when the object has no PhysGrabCart, which makes Update return at once.
        cart = GetComponent<PhysGrabCart>();
    }

    private void Update()
    {
        if (cart == null)
            return;

        inside.Clear();

        List<PhysGrabObject> items = ItemsInCart(cart);
        if (items != null)
            foreach (PhysGrabObject obj in items)
            {
                ValuableObject valuable = FindValuable(obj);
                // A valuable whose value is not yet set and is still zero is left out, so it is
                // not scaled before it is priced.
                if (valuable != null && (ValueSet(valuable) || ValueCurrent(valuable) > 0f))
                    inside.Add(valuable);
            }

        float multiplier = Plugin.ValueMultiplier.Value;
        bool forever = Plugin.KeepBonus.Value;

        // Everything that should get the bonus now gets it. For the default behaviour that is: priced and
        // sitting in the cart. For "keep bonus" that is: once, the first time it enters, forever.
        foreach (ValuableObject valuable in inside)
        {
            // A key already in Boosted means this or another cart holds the bonus. When a valuable
            // moves from cart A to cart B, B skips it until A sees it gone, unboosts it and
            // removes the key; B boosts it on a later frame.
            if (Boosted.ContainsKey(valuable) || multiplier <= 1f)
                continue;

            if (forever)
            {
                // A valuable which left and came back must not stack.
                if (BoostedForever.Add(valuable))
                    Scale(valuable, multiplier);
            }
            else if (!BoostedForever.Contains(valuable))
            {
                // Skipped for one boosted in keep-bonus mode: it has its bonus for good, even after
                // the setting is switched off.
                Scale(valuable, multiplier);
                Boosted[valuable] = multiplier;
                mine.Add(valuable);
            }
        }

        // Only non-forever bonuses are reverted when the valuable leaves.
        foreach (ValuableObject valuable in mine.ToList())
        {
            if (valuable == null || !inside.Contains(valuable))
            {
                Unboost(valuable);
                mine.Remove(valuable);
            }
        }

        Cleanup();
    }

    private static ValuableObject FindValuable(PhysGrabObject obj)
    {
        if (obj == null)
            return null;

        ValuableObject valuable = obj.GetComponent<ValuableObject>();
        if (valuable == null)
            valuable = obj.GetComponentInChildren<ValuableObject>();
        if (valuable == null)
            valuable = obj.GetComponentInParent<ValuableObject>();
        return valuable;
    }

    private static void Scale(ValuableObject valuable, float factor)
    {
        // Both fields are scaled by the same factor. Example: an original of 1000 and a current of
        // 800 with factor 2 become 2000 and 1600, and a factor of 1/2 brings them back.
        ValueOriginal(valuable) *= factor;
        ValueCurrent(valuable) *= factor;
    }

    private static void Unboost(ValuableObject valuable)
    {
        // A destroyed valuable compares equal to null under Unity's operator, so only its entry is
        // dropped, since there is nothing left to scale.
        if (valuable == null)
        {
            Boosted.Remove(valuable);
            return;
        }

        if (Boosted.TryGetValue(valuable, out float factor) && factor > 0f)
            Scale(valuable, 1f / factor);

        Boosted.Remove(valuable);
    }

    // Drops destroyed valuables from the shared collections so they don't grow forever.
    private static void Cleanup()
    {
        if (Boosted.Count > 0 && Boosted.Keys.Any(v => v == null))
            foreach (ValuableObject dead in Boosted.Keys.Where(v => v == null).ToList())
                Boosted.Remove(dead);

        if (BoostedForever.Count > 256)
            BoostedForever.RemoveWhere(v => v == null);
    }

    private void OnDisable()
    {
        // Reverts only this cart's default-mode bonuses and frees their Boosted entries, so
        // another cart can boost those valuables again.
        foreach (ValuableObject valuable in mine)
            Unboost(valuable);
        mine.Clear();
    }
}
