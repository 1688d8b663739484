/*
 * Shrink Cart: the extra shop cart registered at load, the host shrinking what is put in a spawned
 * one, event 175 to the other players, and the eased scaling on every machine.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landafen.ShrinkCart;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Landafen.Tests;

[Collection("Plugin")]
public class ShrinkCartTests
{
    /// <summary>
    /// Writes straight into the cart's private item list, so tests put items in and take them out
    /// without any physics.
    /// </summary>
    static readonly AccessTools.FieldRef<PhysGrabCart, List<PhysGrabObject>> InCart = AccessTools.FieldRefAccess<PhysGrabCart, List<PhysGrabObject>>("itemsInCart");

    /// <summary>
    /// Instantiates the registered hidden template, so each test gets its own cart.
    /// </summary>
    static PhysGrabCart SpawnCart() => Object.Instantiate(Resources.Load<GameObject>("Items/Item Cart Shrink")).GetComponent<PhysGrabCart>();

    /// <summary>
    /// A viewId of 0 means no PhotonView, and flag names a private bool on PhysGrabObject that is
    /// set to true.
    /// </summary>
    static PhysGrabObject Thing(float scale, int viewId = 0, string flag = null)
    {
        var obj = new GameObject("Thing", typeof(PhysGrabObject)).GetComponent<PhysGrabObject>();
        obj.transform.localScale = Vector3.one * scale;
        if (viewId != 0) obj.gameObject.AddComponent<PhotonView>().ViewID = viewId;
        if (flag != null) AccessTools.FieldRefAccess<PhysGrabObject, bool>(flag)(obj) = true;
        return obj;
    }

    static void Destroy(params Component[] things)
    {
        foreach (var c in things) Object.Destroy(c.gameObject);
        // One frame lets Destroy finish before the next test runs.
        StandIn.Engine.Frame();
    }

    /// <summary>
    /// The scale eases toward its target, so it is compared within ±0.01 rather than exactly.
    /// </summary>
    static void Near(float expected, PhysGrabObject obj) => Assert.InRange(obj.transform.localScale.x, expected - 0.01f, expected + 0.01f);

    [Fact]
    public void RegistersAHiddenCopyOfTheMediumCartInTheShop()
    {
        var cart = Resources.Load<GameObject>("Items/Item Cart Shrink");
        Assert.False(cart.activeInHierarchy);
        // The template sits under a parent flagged HideAndDontSave, so it stays hidden and
        // inactive.
        Assert.Equal(HideFlags.HideAndDontSave, cart.transform.parent.gameObject.hideFlags);
        Assert.NotNull(cart.GetComponent<ShrinkCartBehaviour>());
        var item = cart.GetComponent<ItemAttributes>().item;
        Assert.Contains(item, StandIn.Game.ShopItems);
        Assert.Equal(("Item Cart Shrink", "Shrink C.A.R.T.", null), (item.name, item.itemName, item.itemNameLocalized));
        Assert.Equal("A cart that shrinks whatever you put in it. Items grow back when taken out.", item.description);
        Assert.Equal((15f, 30f), (item.value.valueMin, item.value.valueMax));
        var own = Resources.Load<GameObject>(StandIn.Game.MediumCartPath).GetComponent<ItemAttributes>().item;
        // The medium cart keeps its own name and its 10–20 value, so the copy's 15–30 did not
        // change the original.
        Assert.Equal(("C.A.R.T.", 10f, 20f), (own.itemName, own.value.valueMin, own.value.valueMax));
        Assert.True(PluginFixture.Log.Has("Shrink Cart 1.0.0 loaded: registered \"Shrink C.A.R.T.\"."));
    }

    [Fact]
    public void AloneShrinksWhatIsInsideAndGrowsItBack()
    {
        var cart = SpawnCart();
        var thing = Thing(2f);
        InCart(cart).Add(thing);
        StandIn.Engine.RunFrames(2);
        // Two frames in, a thing of scale 2 is between its sizes, which shows the scaling is eased
        // and not instant.
        Assert.InRange(thing.transform.localScale.x, 1.01f, 1.99f);
        StandIn.Engine.RunSeconds(3f);
        // It settles at half its size: 2 becomes about 1.
        Near(1f, thing);

        InCart(cart).Clear();
        StandIn.Engine.RunSeconds(3f);
        // Once taken out, it returns exactly to its original scale of 2.
        Assert.Equal(Vector3.one * 2f, thing.transform.localScale);
        Destroy(cart, thing);
    }

    [Fact]
    public void LeavesCartsEnemiesPlayersDeathHeadsAndItselfAlone()
    {
        var cart = SpawnCart();
        var head = Thing(1f);
        head.gameObject.AddComponent<PlayerDeathHead>();
        // The cart's own PhysGrabObject is in the list as well, so destroying others also removes
        // the cart.
        var others = new[] { Thing(1f, flag: "isCart"), Thing(1f, flag: "isEnemy"), Thing(1f, flag: "isPlayer"), head, cart.GetComponent<PhysGrabObject>() };
        InCart(cart).AddRange(others);
        StandIn.Engine.RunFrames(10);
        Assert.All(others, o => Assert.Equal(Vector3.one, o.transform.localScale));
        Destroy(others);
    }

    [Fact]
    public void TheHostTellsTheOthersWithEvent175()
    {
        // Local actor 1 is also the master, so this cart runs the host side.
        StandIn.Network.JoinRoom(1, "Host", 1, (2, "Guest"));
        StandIn.Network.ClearSent();
        var cart = SpawnCart();
        var thing = Thing(1f, 9751);
        try
        {
            InCart(cart).Add(thing);
            StandIn.Engine.Frame();
            InCart(cart).Clear();
            StandIn.Engine.Frame();
            var sent = StandIn.Network.Sent.Where(s => s.code == 175).ToList();
            Assert.Equal(2, sent.Count);
            // One frame after adding, (9751, true) goes out; one frame after clearing, (9751,
            // false) follows.
            Assert.Equal(new object[] { 9751, true }, sent[0].content);
            Assert.Equal(new object[] { 9751, false }, sent[1].content);
            // Others only, because the host has already scaled the thing itself.
            Assert.All(sent, s => Assert.Equal(ReceiverGroup.Others, s.options.Receivers));
        }
        finally { StandIn.Network.GoOffline(); StandIn.Network.ClearSent(); Destroy(cart, thing); }
    }

    [Fact]
    public void AClientFollowsEvent175AndLogsABadOne()
    {
        // Local actor 2 with master 1 makes this a client.
        StandIn.Network.JoinRoom(2, "Guest", 1, (1, "Host"));
        var cart = SpawnCart();
        var inside = Thing(1f);
        var thing = Thing(1f, 9752);
        try
        {
            InCart(cart).Add(inside);
            StandIn.Network.Deliver(175, new object[] { 9752, true }, 1);
            StandIn.Engine.RunSeconds(3f);
            Near(0.5f, thing);
            // On a client, an item in the cart's list is not shrunk, while the thing named by the
            // event goes from 1 to 0.5.
            Assert.Equal(Vector3.one, inside.transform.localScale);

            StandIn.Network.Deliver(175, new object[] { 9752, false }, 1);
            StandIn.Engine.RunSeconds(3f);
            Assert.Equal(Vector3.one, thing.transform.localScale);

            // A string in place of an int and bool pair.
            StandIn.Network.Deliver(175, new object[] { "9752" }, 1);
            StandIn.Engine.Frame();
            Assert.True(PluginFixture.Log.Has("Bad shrink message: "));
        }
        finally { StandIn.Network.GoOffline(); Destroy(cart, inside, thing); }
    }
}
