/*
 * Adds a shop cart that shrinks whatever is inside it, animated and synced across players. Init
 * hooks the Photon event handler, starts a persistent hidden ShrinkScaler, and registers a cart
 * cloned from the vanilla medium cart with new text, a scaled price and ShrinkCartBehaviour
 * attached. On the host, that behaviour compares the cart's contents with its own set of shrunk
 * items each frame and calls ShrinkSync.Set for every change. ShrinkSync applies the change
 * locally and raises an event that other clients apply. ShrinkScaler eases each tracked item
 * toward its shrunk or original scale and stops tracking it once it is back to normal.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace Landafen.ShrinkCart;

/// <summary>
/// Adds a "Shrink C.A.R.T." to the shop: a medium cart that makes the items inside it smaller.
/// Items grow back when taken out.
/// </summary>
internal static class Plugin
{
    public const string Guid = "ShrinkCart";
    public const string Name = "Shrink Cart";
    public const string Version = "1.0.0";

    internal static ManualLogSource Log = null!;
    internal static ConfigEntry<float>? ShrinkSize;
    internal static ConfigEntry<float>? ShrinkSpeed;
    internal static ConfigEntry<float>? PriceMultiplier;

    internal static void Init(ModuleConfig Config, ManualLogSource Logger)
    {
        Log = Logger;

        ShrinkSize = Config.Bind("Shrinking", "Shrink Size", 0.5f, new ConfigDescription("How big items become while inside the cart, as a fraction of their normal size. 0.5 = half size.", new AcceptableValueRange<float>(0.1f, 1f)));
        ShrinkSpeed = Config.Bind("Shrinking", "Shrink Speed", 4f, new ConfigDescription("How fast items shrink and grow back. Higher is faster.", new AcceptableValueRange<float>(0.5f, 20f)));
        PriceMultiplier = Config.Bind("Shop", "Price Multiplier", 1.5f, new ConfigDescription("Price compared to the normal medium cart. Takes effect after restarting the game.", new AcceptableValueRange<float>(0.1f, 10f)));

        // Registered before any cart exists, so incoming shrink events are handled from the start.
        ShrinkSync.Register();

        // Hidden and kept across scene loads, so ShrinkScaler's Update runs in every level.
        GameObject runner = new("ShrinkCart Runner") { hideFlags = HideFlags.HideAndDontSave };
        Object.DontDestroyOnLoad(runner);
        runner.AddComponent<ShrinkScaler>();

        RegisterShrinkCart();
    }

    internal const string ShrinkCartName = "Item Cart Shrink";
    private const string VanillaCartPath = "Items/Item Cart Medium";

    /// <summary>
    /// Registers the Shrink Cart as a shop item, built from a copy of the vanilla medium cart.
    /// </summary>
    private static void RegisterShrinkCart()
    {
        var vanilla = Resources.Load<GameObject>(VanillaCartPath);
        if (vanilla == null) { Log.LogError("Could not find the vanilla cart at Resources/" + VanillaCartPath + ". The Shrink Cart was not added."); return; }

        var templateHolder = new GameObject("ShrinkCart Templates");
        // With an inactive parent, the cloned cart stays inactive. Its components, including
        // ShrinkCartBehaviour, therefore do not run on the template.
        templateHolder.SetActive(false);
        templateHolder.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(templateHolder);

        var cart = Object.Instantiate(vanilla, templateHolder.transform);
        cart.name = ShrinkCartName;

        var attributes = cart.GetComponent<ItemAttributes>();
        if (attributes == null || attributes.item == null) { Log.LogError("The vanilla cart has no ItemAttributes/Item. The Shrink Cart was not added."); return; }

        // The Item is copied, so the rename and reprice below do not touch the vanilla cart's
        // Item.
        var item = Object.Instantiate(attributes.item);
        item.name = ShrinkCartName;
        item.itemName = "Shrink C.A.R.T.";
        item.itemNameLocalized = null;
        item.description = "A cart that shrinks whatever you put in it. Items grow back when taken out.";

        // Own copy of the price, scaled from the medium cart's.
        if (item.value != null)
        {
            // The price object is copied before scaling, so the vanilla cart keeps its price. The
            // multiplier is read once here; for example, 1.5 turns a minimum of 100 into 150.
            var value = Object.Instantiate(item.value);
            value.valueMin *= Plugin.PriceMultiplier!.Value;
            value.valueMax *= Plugin.PriceMultiplier!.Value;
            item.value = value;
        }

        attributes.item = item;
        // Added to the template, so the behaviour is part of what gets registered.
        cart.AddComponent<ShrinkCartBehaviour>();

        // Registration is skipped by every early return above, each of which logs an error.
        Items.RegisterItem(attributes);
        Log.LogInfo(Name + " " + Version + " loaded: registered \"" + item.itemName + "\".");
    }
}

/// <summary>
/// Shrinks the items inside this cart and lets them grow back once they leave it.
/// Only the host (or singleplayer) decides; ShrinkSync passes it on to everyone else.
/// </summary>
public class ShrinkCartBehaviour : MonoBehaviour
{
    // Private fields of the game's classes.
    private static readonly AccessTools.FieldRef<PhysGrabCart, List<PhysGrabObject>> ItemsInCart =
        AccessTools.FieldRefAccess<PhysGrabCart, List<PhysGrabObject>>("itemsInCart");

    private static readonly AccessTools.FieldRef<PhysGrabObject, bool> IsCart =
        AccessTools.FieldRefAccess<PhysGrabObject, bool>("isCart");

    private static readonly AccessTools.FieldRef<PhysGrabObject, bool> IsEnemy =
        AccessTools.FieldRefAccess<PhysGrabObject, bool>("isEnemy");

    private static readonly AccessTools.FieldRef<PhysGrabObject, bool> IsPlayer =
        AccessTools.FieldRefAccess<PhysGrabObject, bool>("isPlayer");

    private PhysGrabCart? cart;
    private PhysGrabObject? self;
    /// <summary>
    /// Items this cart has told ShrinkSync to shrink and has not yet restored.
    /// </summary>
    private readonly HashSet<PhysGrabObject> shrunk = new();
    /// <summary>
    /// Scratch set, rebuilt each frame from the cart's current item list.
    /// </summary>
    private readonly HashSet<PhysGrabObject> inside = new();

    private void Awake()
    {
        cart = GetComponent<PhysGrabCart>();
        self = GetComponent<PhysGrabObject>();
    }

    /// <summary>
    /// Clients return here and rely on ShrinkSync's events instead.
    /// </summary>
    private void Update()
    {
        // Only the host (master client) decides the shrinking, and it's synced to everyone.
        if (cart == null || !SemiFunc.IsMasterClientOrSingleplayer()) { return; }

        inside.Clear();
        List<PhysGrabObject>? list = ItemsInCart(cart);
        if (list != null)
        {
            foreach (PhysGrabObject obj in list)
            {
                if (CanShrink(obj)) { inside.Add(obj); }
            }
        }

        // Newly shrunk
        foreach (PhysGrabObject obj in inside)
        {
            // HashSet.Add is true only the first time, so each item is sent once on entry, not
            // every frame.
            if (shrunk.Add(obj)) { ShrinkSync.Set(obj, true); }
        }

        // Back to normal
        foreach (PhysGrabObject obj in shrunk.Where(o => o == null || !inside.Contains(o)).ToList())
        {
            shrunk.Remove(obj);
            if (obj != null) { ShrinkSync.Set(obj, false); }
        }
    }

    private bool CanShrink(PhysGrabObject obj)
    {
        if (obj == null || obj == self) { return false; }
        // Carts, enemies, players and death heads are never shrunk.
        if (IsCart(obj) || IsEnemy(obj) || IsPlayer(obj)) { return false; }
        if (obj.GetComponent<PlayerDeathHead>() != null) { return false; }
        return true;
    }

    /// <summary>
    /// Once the cart is disabled, Update stops, so without this step its items would stay shrunk.
    /// Clearing the set lets a later enable start from scratch.
    /// </summary>
    private void OnDisable()
    {
        // Make sure everything this cart shrunk grows back.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) { return; }
        foreach (PhysGrabObject obj in shrunk)
        {
            if (obj != null) { ShrinkSync.Set(obj, false); }
        }
        shrunk.Clear();
    }
}

/// <summary>
/// Syncs "shrink this item" from the host to everyone else over a Photon event.
/// </summary>
internal static class ShrinkSync
{
    /// <summary>
    /// Sending and receiving both compare against this code.
    /// </summary>
    private const byte EventCode = 175;

    public static void Register()
    {
        Photon.Pun.PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    }

    /// <summary>Shrinks or restores one item here and tells the other players. data: (int viewID, bool shrink).</summary>
    public static void Set(PhysGrabObject obj, bool shrink)
    {
        // Applied locally first. The event then goes to Others only, so the sender never applies
        // it twice.
        ShrinkScaler.Set(obj, shrink);
        // In singleplayer, or for an item without a PhotonView, the change stays local.
        if (!SemiFunc.IsMultiplayer()) { return; }
        var photon = obj.GetComponent<Photon.Pun.PhotonView>();
        if (photon == null) { return; }
        // The payload order (int view ID, then bool) matches the casts in OnEvent.
        Photon.Pun.PhotonNetwork.RaiseEvent(EventCode, new object[] { photon.ViewID, shrink },
            new Photon.Realtime.RaiseEventOptions { Receivers = Photon.Realtime.ReceiverGroup.Others },
            ExitGames.Client.Photon.SendOptions.SendReliable);
    }

    private static void OnEvent(ExitGames.Client.Photon.EventData e)
    {
        // EventReceived delivers every event, so anything with another code is ignored.
        if (e.Code != EventCode) { return; }
        try
        {
            // A malformed payload throws on these casts and is logged below. An unknown view ID is
            // silently ignored.
            var data = (object[])e.CustomData;
            var photon = Photon.Pun.PhotonView.Find((int)data[0]);
            var obj = photon != null ? photon.GetComponent<PhysGrabObject>() : null;
            if (obj != null) { ShrinkScaler.Set(obj, (bool)data[1]); }
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning("Bad shrink message: " + ex.Message);
        }
    }
}

/// <summary>
/// Eases tracked items toward their shrunk (or original) scale over time, so the shrink/grow is animated
/// instead of an instant snap when an item goes in or out of the cart. Runs on every client, for every tracked item.
/// </summary>
public class ShrinkScaler : MonoBehaviour
{
    private sealed class Entry
    {
        public Vector3 original;
        public bool shrunk;
    }

    /// <summary>
    /// Shared by every cart and by network events. It tracks only items that are shrunk or still
    /// growing back.
    /// </summary>
    private static readonly Dictionary<PhysGrabObject, Entry> Items = new();

    public static void Set(PhysGrabObject obj, bool shrink)
    {
        if (obj == null) { return; }
        if (!Items.TryGetValue(obj, out Entry? entry))
        {
            // Restoring an untracked item does nothing, so no entry is made for it.
            if (!shrink) { return; }
            // The original scale is recorded only when tracking starts. An item re-shrunk while
            // still growing back keeps its true size as the restore target.
            entry = new Entry { original = obj.transform.localScale };
            Items[obj] = entry;
        }
        entry.shrunk = shrink;
    }

    private void Update()
    {
        if (Items.Count == 0) { return; }

        // Example: deltaTime 0.016 at speed 4 gives t = 0.064, so each frame closes about 6.4% of
        // the remaining gap. Lerp clamps t at 1, which snaps straight to the target.
        float t = Time.deltaTime * Plugin.ShrinkSpeed!.Value;
        float size = Plugin.ShrinkSize!.Value;

        // A copy of the keys is looped over, because entries are removed inside the loop.
        foreach (PhysGrabObject obj in Items.Keys.ToList())
        {
            // Items destroyed since the last frame fail Unity's null check and are dropped.
            if (obj == null) { Items.Remove(obj); continue; }

            Entry entry = Items[obj];
            // Example: original (2,2,2) with Shrink Size 0.5 gives a target of (1,1,1).
            Vector3 target = entry.shrunk ? entry.original * size : entry.original;
            obj.transform.localScale = Vector3.Lerp(obj.transform.localScale, target, t);

            // A squared distance under 0.0001 means within 0.01 of the original. The scale then
            // snaps exactly back and the item is untracked. Shrunk items stay tracked no matter
            // how close they are.
            if (!entry.shrunk && (obj.transform.localScale - entry.original).sqrMagnitude < 0.0001f)
            {
                obj.transform.localScale = entry.original;
                Items.Remove(obj);
            }
        }
    }
}
