/*
 * Raises the dollar value of valuables while they ride in the cart this component sits on, by
 * multiplying their original and current value fields through field references. Each Update
 * rebuilds the set of valuables inside from the cart's item list and scales new arrivals. When
 * keep-bonus is off, it also divides the factor back out of valuables this cart boosted that have
 * since left. Boosted and BoostedForever are static and shared by every multiplier cart, so a
 * valuable moved between two carts is scaled once, not twice. The mine set holds only what this
 * cart must undo.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Landafen.Core;
using Landafen.MultiplierCart;

namespace Landafen.MultiplierCart;

public class MultiplierCartBehaviour : MonoBehaviour
{
    private static readonly AccessTools.FieldRef<PhysGrabCart, List<PhysGrabObject>> ItemsInCart =
        AccessTools.FieldRefAccess<PhysGrabCart, List<PhysGrabObject>>("itemsInCart");

    private static readonly AccessTools.FieldRef<ValuableObject, float> ValueOriginal =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueOriginal");

    private static readonly AccessTools.FieldRef<ValuableObject, float> ValueCurrent =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");

    private static readonly AccessTools.FieldRef<ValuableObject, bool> ValueSet =
        AccessTools.FieldRefAccess<ValuableObject, bool>("dollarValueSet");

    // Boosted remembers the factor actually applied to each one, so removing it divides by
    // exactly what was multiplied in.
    private readonly HashSet<ValuableObject> mine = new();
    /// <summary>
    /// Rebuilt from scratch each frame. Only valuables whose dollar value is already set are
    /// counted, so nothing is scaled before the game assigns its base value.
    /// </summary>
    private readonly HashSet<ValuableObject> inside = new();

    private static readonly Dictionary<ValuableObject, float> Boosted = new();
    private static readonly HashSet<ValuableObject> BoostedForever = new();
    private PhysGrabCart cart;

    private void Awake()
    {
        cart = GetComponent<PhysGrabCart>();
    }

    private void Update()
    {
        if (cart == null)
        {
            return;
        }

        inside.Clear();
        var items = ItemsInCart(cart);
        if (items is not null)
        {
            foreach (var pgo in items)
            {
                var valuable = pgo != null ? pgo.GetComponent<ValuableObject>() : null;
                if (valuable != null && ValueSet(valuable))
                {
                    inside.Add(valuable);
                }
            }
        }

        float factor = Plugin.ValueMultiplier.Value;

        // Boost the valuables inside the cart.
        foreach (var valuable in inside)
        {
            // Skipping valuables that are already boosted stops scaling from repeating every
            // frame; a factor of 1 or less boosts nothing.
            if (Boosted.ContainsKey(valuable) || factor <= 1f)
            {
                continue;
            }

            if (Plugin.KeepBonus.Value)
            {
                // Once only: remember it forever, and keep the new value if it is removed.
                if (BoostedForever.Add(valuable))
                {
                    Scale(valuable, factor);
                }
            }
            else if (!BoostedForever.Contains(valuable))
            {
                Scale(valuable, factor);
                Boosted[valuable] = factor;
                mine.Add(valuable);
            }
        }

        // With the keep-bonus setting off, take the bonus back as soon as a valuable is
        // not in the cart any more.
        foreach (var valuable in mine.ToList())
        {
            if (valuable == null || !inside.Contains(valuable))
            {
                Unboost(valuable);
                mine.Remove(valuable);
            }
        }

        Cleanup();
    }

    private static void Scale(ValuableObject valuable, float factor)
    {
        // Both fields are scaled, so the current value keeps its ratio to the original. Example:
        // original 1000 and current 800 at factor 2 become 2000 and 1600.
        ref var original = ref ValueOriginal(valuable);
        original *= factor;

        ref var current = ref ValueCurrent(valuable);
        current *= factor;
    }

    private static void Unboost(ValuableObject valuable)
    {
        if (valuable == null)
        {
            Boosted.Remove(valuable);
            return;
        }

        // Divide by what was multiplied in, rather than recomputing from the value.
        if (Boosted.TryGetValue(valuable, out var factor) && factor > 0f)
        {
            // Scaling by the reciprocal restores the value up to float rounding.
            Scale(valuable, 1f / factor);
        }

        Boosted.Remove(valuable);
    }

    private static void Cleanup()
    {
        // In case a valuable was destroyed while it was in the cart.
        if (Boosted.Count > 0 && Boosted.Keys.Any(v => v == null))
        {
            foreach (var valuable in Boosted.Keys.Where(v => v == null).ToList())
            {
                Boosted.Remove(valuable);
            }
        }

        // Drop destroyed valuables once the set has grown large.
        if (BoostedForever.Count > 256)
        {
            BoostedForever.RemoveWhere(v => v == null);
        }
    }

    /// <summary>
    /// Disabling or destroying the cart gives back every bonus it still holds, so values do not
    /// stay raised after the cart is gone.
    /// </summary>
    private void OnDisable()
    {
        foreach (var valuable in mine)
        {
            Unboost(valuable);
        }

        mine.Clear();
    }
}
