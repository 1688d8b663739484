/*
 * Multiplier Cart: the extra shop cart registered at load, and valuables worth more while inside a
 * spawned one.
 */
using System.Collections.Generic;
using HarmonyLib;
using Landafen.MultiplierCart;
using UnityEngine;
using Xunit;

namespace Landafen.Tests;

[Collection("Plugin")]
public class MultiplierCartTests
{
    /// <summary>
    /// FieldRefAccess gives by-reference access to these fields. Test code can assign through them,
    /// as in Original(v) = 100f, and read them back.
    /// </summary>
    static readonly AccessTools.FieldRef<PhysGrabCart, List<PhysGrabObject>> InCart = AccessTools.FieldRefAccess<PhysGrabCart, List<PhysGrabObject>>("itemsInCart");
    static readonly AccessTools.FieldRef<ValuableObject, float> Original = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueOriginal");
    static readonly AccessTools.FieldRef<ValuableObject, float> Current = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
    static readonly AccessTools.FieldRef<ValuableObject, bool> Priced = AccessTools.FieldRefAccess<ValuableObject, bool>("dollarValueSet");

    /// <summary>
    /// Instantiate without a parent puts the clone at the root. The registered prefab's inactive
    /// parent no longer applies, so the spawned cart runs its per-frame code.
    /// </summary>
    static PhysGrabCart SpawnCart() => Object.Instantiate(Resources.Load<GameObject>("Items/Item Cart Multiplier")).GetComponent<PhysGrabCart>();

    /// <summary>
    /// Both components sit on one object. The "set" flag marks the valuable as priced, which the
    /// mod requires before it boosts anything.
    /// </summary>
    static ValuableObject Valuable(float original, float current)
    {
        var v = new GameObject("Vase", typeof(PhysGrabObject), typeof(ValuableObject)).GetComponent<ValuableObject>();
        Original(v) = original;
        Current(v) = current;
        Priced(v) = true;
        return v;
    }

    /// <summary>
    /// Destroy is deferred, so a frame is run to finish the removal before the next test.
    /// </summary>
    static void Destroy(params Component[] things)
    {
        foreach (var c in things) Object.Destroy(c.gameObject);
        StandIn.Engine.Frame();
    }

    [Fact]
    public void RegistersAHiddenCopyOfTheMediumCartInTheShop()
    {
        var cart = Resources.Load<GameObject>("Items/Item Cart Multiplier");
        Assert.False(cart.activeInHierarchy);
        // The registered prefab sits under an inactive parent with HideAndDontSave. It stays
        // loadable by path but never acts in the scene on its own.
        Assert.Equal(HideFlags.HideAndDontSave, cart.transform.parent.gameObject.hideFlags);
        Assert.NotNull(cart.GetComponent<MultiplierCartBehaviour>());
        var item = cart.GetComponent<ItemAttributes>().item;
        Assert.Contains(item, StandIn.Game.ShopItems);
        // The localized name is null, so the plain name is what the shop shows.
        Assert.Equal(("Item Cart Multiplier", "Multiplier C.A.R.T.", null, "Valuables inside this cart are worth more."), (item.name, item.itemName, item.itemNameLocalized, item.description));
        Assert.Equal((30f, 60f), (item.value.valueMin, item.value.valueMax));

        // The vanilla medium cart must stay unchanged: no behaviour added and its 10–20 price
        // kept. The new cart is a copy priced at 30–60.
        var vanilla = Resources.Load<GameObject>(StandIn.Game.MediumCartPath);
        Assert.Null(vanilla.GetComponent<MultiplierCartBehaviour>());
        var own = vanilla.GetComponent<ItemAttributes>().item;
        Assert.Equal(("C.A.R.T.", 10f, 20f), (own.itemName, own.value.valueMin, own.value.valueMax));
        Assert.True(PluginFixture.Log.Has("Multiplier Cart 1.0.0 loaded: registered \"Multiplier C.A.R.T.\"."));
    }

    [Fact]
    public void WithoutTheMediumCartLogsAndAddsNothing()
    {
        var vanilla = Resources.Load<GameObject>(StandIn.Game.MediumCartPath);
        var registered = Resources.Load<GameObject>("Items/Item Cart Multiplier");
        int items = StandIn.Game.ShopItems.Count;
        // The medium cart resource is removed and Init is run again. The finally block puts it
        // back even if Init throws, so later tests still find it.
        StandIn.Engine.RegisterResource(StandIn.Game.MediumCartPath, null);
        try
        {
            Plugin.Init(new ModuleConfig(LandafenPlugin.Instance.Config, new PatModule(Plugin.Guid, Plugin.Name, null), null), Plugin.Log);
        }
        finally { StandIn.Engine.RegisterResource(StandIn.Game.MediumCartPath, vanilla); }

        Assert.True(PluginFixture.Log.Has("Could not find the vanilla cart at Resources/Items/Item Cart Medium. The Multiplier Cart was not added."));
        Assert.Equal(items, StandIn.Game.ShopItems.Count);
        // A failed second Init must neither add a shop item nor replace the prefab registered
        // earlier.
        Assert.Same(registered, Resources.Load<GameObject>("Items/Item Cart Multiplier"));
    }

    [Fact]
    public void BoostsOnceWhileInsideAndRevertsOnLeavingOrDisable()
    {
        var cart = SpawnCart();
        var v = Valuable(100f, 80f);
        InCart(cart).Add(v.GetComponent<PhysGrabObject>());
        // Three frames pass but the values only double once. With the multiplier at 2, 100/80
        // becomes 200/160 and not 400/320.
        StandIn.Engine.RunFrames(3);
        Assert.Equal((200f, 160f), (Original(v), Current(v)));

        // Leaving the cart's list restores the original 100/80 on the next frame.
        InCart(cart).Clear();
        StandIn.Engine.Frame();
        Assert.Equal((100f, 80f), (Original(v), Current(v)));

        InCart(cart).Add(v.GetComponent<PhysGrabObject>());
        StandIn.Engine.Frame();
        // Deactivating the cart reverts at once, with no frame run. The assertion follows
        // directly.
        cart.gameObject.SetActive(false);
        Assert.Equal((100f, 80f), (Original(v), Current(v)));
        Destroy(cart, v);
    }

    [Fact]
    public void KeepBonusBoostsOnceForGood()
    {
        // With KeepBonus on, leaving and coming back must not double again: the value stays 200,
        // not 400. Deactivating the cart doesn't revert it. The finally block resets the flag and
        // cleans up.
        Plugin.KeepBonus.Value = true;
        var cart = SpawnCart();
        var v = Valuable(100f, 100f);
        try
        {
            InCart(cart).Add(v.GetComponent<PhysGrabObject>());
            StandIn.Engine.Frame();
            InCart(cart).Clear();
            StandIn.Engine.Frame();
            InCart(cart).Add(v.GetComponent<PhysGrabObject>());
            StandIn.Engine.Frame();
            cart.gameObject.SetActive(false);
            Assert.Equal((200f, 200f), (Original(v), Current(v)));
        }
        finally { Plugin.KeepBonus.Value = false; Destroy(cart, v); }
    }

    [Fact]
    public void AValuableInTwoCartsIsBoostedByOneOnly()
    {
        var a = SpawnCart();
        var b = SpawnCart();
        var v = Valuable(100f, 100f);
        var grab = v.GetComponent<PhysGrabObject>();

        InCart(a).Add(grab);
        StandIn.Engine.RunFrames(2);
        Assert.Equal(200f, Original(v));
        // The second cart must not add its own boost on top of the first, so the value stays 200.
        InCart(b).Add(grab);
        StandIn.Engine.RunFrames(2);
        Assert.Equal(200f, Original(v));
        // While cart b still holds the valuable, leaving cart a keeps the 200. The value only
        // drops back to 100 once no cart holds it.
        InCart(a).Clear();
        StandIn.Engine.RunFrames(2);
        Assert.Equal(200f, Original(v));
        InCart(b).Clear();
        StandIn.Engine.Frame();
        Assert.Equal(100f, Original(v));
        Destroy(a, b, v);
    }

    [Fact]
    public void SkipsEmptyEntriesUnpricedValuablesAndAFactorOfOne()
    {
        var cart = SpawnCart();
        var unpriced = Valuable(50f, 0f);
        Priced(unpriced) = false;
        var holder = new GameObject("Crate", typeof(PhysGrabObject));
        var inner = Valuable(10f, 10f);
        inner.transform.SetParent(holder.transform);
        // A null entry must be skipped without error. The valuable nested under a holder is found
        // even though the cart lists only the holder, so inner goes from 10 to 20.
        InCart(cart).AddRange(new[] { null, unpriced.GetComponent<PhysGrabObject>(), holder.GetComponent<PhysGrabObject>() });
        StandIn.Engine.Frame();
        // The unpriced valuable keeps its 50 until its set flag is true.
        Assert.Equal((50f, 20f), (Original(unpriced), Original(inner)));

        Priced(unpriced) = true;
        StandIn.Engine.Frame();
        // Once it is priced, it is boosted on the next frame: 50 becomes 100.
        Assert.Equal(100f, Original(unpriced));

        InCart(cart).Clear();
        Plugin.ValueMultiplier.Value = 1f;
        try
        {
            // This frame first reverts inner from 20 to 10 after the clear. With a factor of 1,
            // the re-added valuable then stays at 10.
            StandIn.Engine.Frame();
            InCart(cart).Add(inner.GetComponent<PhysGrabObject>());
            StandIn.Engine.Frame();
            Assert.Equal(10f, Original(inner));
        }
        finally { Plugin.ValueMultiplier.Value = 2f; Destroy(cart, unpriced, holder.transform); }
    }
}
