/*
 * Who owns what was bought in the shop. The host notes the last holder of each item in the
 * checkout, pairs those buyers with the purchases that follow, and claims an item for its buyer
 * when the truck names it. Claims are keyed by instance name, kept on the host and copied to every
 * client with OwnerSet (190) and OwnerCleared (191), together with the host's two settings, so
 * every client vetoes grabs and uses the same way. CollectTags turns the claims still waiting for
 * their owner into screen tags.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace Landafen.HandsOffMyLoot;

internal static class Ownership
{
    /// <summary>One owner tag for the HUD: the text, its colour and its viewport point.</summary>
    internal struct Tag
    {
        public string Text;
        public Color Color;
        public Vector2 Viewport;
    }

    /// <summary>
    /// One bought item. Waiting stays true until the owner has grabbed it once; while it does,
    /// nobody else may grab it.
    /// </summary>
    private sealed class Claim
    {
        public int Actor;
        public string Name;
        public bool Waiting;
    }

    private static readonly Color MineColor = new(0.55f, 1f, 0.75f);
    private static readonly Color TheirsColor = new(1f, 0.8f, 0.45f);

    private static readonly Dictionary<string, Claim> claims = new();                 // every client, by instance name
    private static readonly Dictionary<string, ItemAttributes> named = new();         // every client, this scene's named items
    /// <summary>
    /// Host only: the buyers seen at the checkout, in shopping-list order, waiting for their
    /// purchase; then the purchases, by item name, waiting for the truck to name them.
    /// </summary>
    private static readonly Queue<Claim> buyers = new();
    private static readonly List<(string Item, Claim Claim)> bought = new();
    private static bool inCheckout;
    /// <summary>
    /// The host's Enabled and Upgrades Stay With Buyer, as last sent. The host refreshes them from
    /// its config in Tick; clients take them from every OwnerSet.
    /// </summary>
    private static bool hostEnabled = true;
    private static bool hostLocksUpgrades = true;

    // ── Buying (host) ─────────────────────────────────────────────────────

    internal static void CheckoutStarting(bool one)
    {
        buyers.Clear();
        inCheckout = PhotonNetwork.IsMasterClient && Plugin.OwnershipEnabled.Value;
        var list = GameAccess.ShoppingList(ShopManager.instance);
        if (!inCheckout || list == null) return;

        // One item goes through first in the list; all at once goes through in list order, which
        // is the order of the purchases that follow.
        foreach (var item in list)
        {
            var holder = item == null ? null : GameAccess.LastHolder(item.GetComponent<PhysGrabObject>());
            buyers.Enqueue(holder != null && holder.photonView != null && holder.photonView.Owner != null
                ? new Claim { Actor = holder.photonView.OwnerActorNr, Name = holder.photonView.Owner.NickName, Waiting = true }
                : null);
            if (one) break;
        }
    }

    // Never throws: the checkout postfix runs it without Safe.
    internal static void CheckoutDone()
    {
        inCheckout = false;
        buyers.Clear();
    }

    internal static void ItemBought(string itemName)
    {
        if (!inCheckout || buyers.Count == 0) return;
        // An item nobody held has no buyer.
        var buyer = buyers.Dequeue();
        if (buyer != null) bought.Add((itemName, buyer));
    }

    internal static void ItemNamed(string name, int photonViewID)
    {
        var view = PhotonView.Find(photonViewID);
        var item = view == null ? null : view.GetComponent<ItemAttributes>();
        if (item == null || name == null) return;
        named[name] = item;

        // The first naming of a new instance whose item was bought gives it to the buyer.
        if (!PhotonNetwork.IsMasterClient || claims.ContainsKey(name)) return;
        string itemName = item.item == null ? null : item.item.itemName;
        int index = bought.FindIndex(b => b.Item == itemName);
        if (index < 0) return;
        claims[name] = bought[index].Claim;
        bought.RemoveAt(index);
        Announce(name, claims[name]);
        Plugin.Log.LogInfo($"Buyer owns it: {name} belongs to {claims[name].Name}.");
    }

    // ── Possession ────────────────────────────────────────────────────────

    internal static void ItemGrabbed(PhysGrabObject item, int photonViewID)
    {
        // The host lifts the lock once the owner has the item in hand.
        if (!PhotonNetwork.IsMasterClient || item == null) return;
        string name = GameAccess.InstanceName(item.GetComponent<ItemAttributes>());
        if (name == null || !claims.TryGetValue(name, out var claim) || !claim.Waiting
            || ActorOf(photonViewID) != claim.Actor) return;
        claim.Waiting = false;
        Announce(name, claim);
    }

    internal static bool AllowGrab(PhysGrabObject item, int playerPhotonID)
    {
        var claim = ClaimOf(item);
        return claim == null || !hostEnabled || !claim.Waiting || ActorOf(playerPhotonID) == claim.Actor;
    }

    internal static bool AllowToggle(ItemToggle item, bool toggle, int player, bool mine)
    {
        // Only switching an upgrade on is locked; everything else is free to use.
        if (!toggle || item == null || item.GetComponent<ItemUpgrade>() == null) return true;
        var claim = ClaimOf(item);
        if (claim == null || !hostEnabled || !hostLocksUpgrades || ActorOf(player) == claim.Actor) return true;
        if (mine) Respawn.ShowMessage($"Only {claim.Name} can use this upgrade.");
        return false;
    }

    internal static int LocalAvatarViewId()
    {
        var avatar = PlayerController.instance == null ? null : PlayerController.instance.playerAvatarScript;
        return avatar != null && avatar.photonView != null ? avatar.photonView.ViewID : -1;
    }

    // ── Forgetting ────────────────────────────────────────────────────────

    internal static void ItemRemoved(string instanceName) => Forget(instanceName);

    internal static void UpgradeUsed(ItemUpgrade upgrade) =>
        Forget(GameAccess.InstanceName(upgrade == null ? null : upgrade.GetComponent<ItemAttributes>()));

    internal static void ResetRun()
    {
        foreach (var name in new List<string>(claims.Keys)) Forget(name);
        claims.Clear();
        bought.Clear();
    }

    // The host drops the claim and tells the others; clients wait for that.
    private static void Forget(string name)
    {
        if (name == null || !PhotonNetwork.IsMasterClient || !claims.Remove(name)) return;
        Net.ToOthers(Net.OwnerCleared, name);
    }

    // ── Every client ──────────────────────────────────────────────────────

    // Named items belong to the scene that named them.
    internal static void OnSceneLoaded() => named.Clear();

    internal static void OnEvent(EventData photonEvent)
    {
        byte code = photonEvent.Code;
        if (code != Net.OwnerSet && code != Net.OwnerCleared) return;
        var data = Net.Read(photonEvent);
        if (data == null || !Net.FromHost(photonEvent) || data.Length < 1 || data[0] is not string name) return;

        if (code == Net.OwnerCleared)
        {
            claims.Remove(name);
            return;
        }
        if (data.Length < 6 || data[1] is not int actor || data[2] is not string owner || data[3] is not bool waiting
            || data[4] is not bool enabled || data[5] is not bool locksUpgrades) return;
        claims[name] = new Claim { Actor = actor, Name = owner, Waiting = waiting };
        hostEnabled = enabled;
        hostLocksUpgrades = locksUpgrades;
    }

    /// <summary>
    /// The host sends every claim again when one of its settings changes, so turning a setting off
    /// frees every item on every client at once.
    /// </summary>
    internal static void Tick()
    {
        if (!PhotonNetwork.IsMasterClient
            || (hostEnabled == Plugin.OwnershipEnabled.Value && hostLocksUpgrades == Plugin.LockUpgrades.Value)) return;
        hostEnabled = Plugin.OwnershipEnabled.Value;
        hostLocksUpgrades = Plugin.LockUpgrades.Value;
        foreach (var pair in claims) Announce(pair.Key, pair.Value);
    }

    internal static void CollectTags(List<Tag> tags)
    {
        tags.Clear();
        var camera = Camera.main;
        if (!Plugin.ShowOwnerTags.Value || !hostEnabled || camera == null) return;

        int me = PhotonNetwork.LocalPlayer.ActorNumber;
        foreach (var pair in claims)
        {
            // Only items still waiting for their owner, lying in this scene, not in an inventory.
            if (!pair.Value.Waiting || !named.TryGetValue(pair.Key, out var item) || item == null
                || GameAccess.IsEquipped(item.GetComponent<ItemEquippable>())) continue;
            var physics = item.GetComponent<PhysGrabObject>();
            Vector3 point = (physics != null ? physics.centerPoint : item.transform.position) + Vector3.up * 0.4f;

            // In view: in front of the camera, on screen, and nothing the grabber could hit in between.
            Vector3 viewport = camera.WorldToViewportPoint(point);
            if (viewport.z <= 0f || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f) continue;
            Vector3 from = camera.transform.position;
            bool hidden = false;
            foreach (var hit in Physics.RaycastAll(from, (point - from).normalized, (point - from).magnitude,
                         GameAccess.GrabLayers(PhysGrabber.instance), QueryTriggerInteraction.Ignore))
                if (physics == null || hit.rigidbody != physics.rb) hidden = true;
            if (hidden) continue;

            tags.Add(new Tag
            {
                Text = pair.Value.Name,
                Color = pair.Value.Actor == me ? MineColor : TheirsColor,
                Viewport = new Vector2(viewport.x, viewport.y),
            });
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private static void Announce(string name, Claim claim)
    {
        Net.ToOthers(Net.OwnerSet, name, claim.Actor, claim.Name, claim.Waiting, hostEnabled, hostLocksUpgrades);
    }

    private static Claim ClaimOf(Component item)
    {
        string name = item == null ? null : GameAccess.InstanceName(item.GetComponent<ItemAttributes>());
        return name != null && claims.TryGetValue(name, out var claim) ? claim : null;
    }

    // The actor behind an avatar's view id, or -1 when no avatar has it.
    private static int ActorOf(int viewId)
    {
        var avatar = SemiFunc.PlayerAvatarGetFromPhotonID(viewId);
        return avatar != null && avatar.photonView != null ? avatar.photonView.OwnerActorNr : -1;
    }
}
