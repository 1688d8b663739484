/*
 * Hands Off My Loot: respawning in the shop or truck, buyer-owned items, and owner name tags.
 */
using System.Linq;
using HarmonyLib;
using Landafen.HandsOffMyLoot;
using Photon.Pun;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;

namespace Landafen.Tests;

/// <summary>
/// Shares the sequential "Plugin" fixture because these tests change global config and network
/// state.
/// </summary>
[Collection("Plugin")]
public class HandsOffMyLootTests
{
    /// <summary>
    /// Every message in these tests starts with this tag.
    /// </summary>
    const string Tag = "HandsOffMyLoot";
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> Disabled = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    static readonly AccessTools.FieldRef<PlayerAvatar, PlayerDeathHead> Head = AccessTools.FieldRefAccess<PlayerAvatar, PlayerDeathHead>("playerDeathHead");
    static readonly AccessTools.FieldRef<PlayerDeathHead, PhysGrabObject> HeadBody = AccessTools.FieldRefAccess<PlayerDeathHead, PhysGrabObject>("physGrabObject");
    static readonly AccessTools.FieldRef<PlayerDeathHead, bool> Triggered = AccessTools.FieldRefAccess<PlayerDeathHead, bool>("triggered");

    /// <summary>
    /// The root of everything a test builds; Leave destroys it.
    /// </summary>
    GameObject world;

    // A multiplayer run in the shop with its level loaded; the local avatar's view id is localViewId.
    PlayerAvatar World(int localActor, string localName, int localViewId)
    {
        // The room holds the host (actor 1) and Bob (actor 2), minus the local player, who joins
        // under its own number.
        Network.JoinRoom(localActor, localName, 1, new[] { (1, "Host"), (2, "Bob") }.Where(p => p.Item1 != localActor).ToArray());
        world = new GameObject("World");
        world.AddComponent<GameManager>().gameMode = 1;
        world.AddComponent<GameDirector>().currentState = GameDirector.gameState.Main;
        var shop = ScriptableObject.CreateInstance<Level>();
        shop.name = "Shop";
        world.AddComponent<RunManager>().levelCurrent = shop;
        world.AddComponent<LevelGenerator>().Generated = true;
        world.AddComponent<ShopManager>();
        world.AddComponent<StatsManager>();
        var local = Avatar(localViewId, localActor);
        // Pointing the controller at the local avatar is how the module finds the player who
        // presses R.
        world.AddComponent<PlayerController>().playerAvatarScript = local;
        return local;
    }

    /// <summary>
    /// Each avatar gets a view owned by an actor, a health component, and a death head whose grab
    /// body and rigidbody the rise moves.
    /// </summary>
    PlayerAvatar Avatar(int viewId, int actor)
    {
        var go = new GameObject("Avatar " + viewId);
        go.transform.SetParent(world.transform);
        var view = go.AddComponent<PhotonView>();
        view.ViewID = viewId;
        Network.SetOwner(view, actor);
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        var head = new GameObject("Head").AddComponent<PlayerDeathHead>();
        head.transform.SetParent(go.transform);
        HeadBody(head) = head.gameObject.AddComponent<PhysGrabObject>();
        HeadBody(head).rb = head.gameObject.AddComponent<Rigidbody>();
        Head(avatar) = head;
        return avatar;
    }

    /// <summary>
    /// Death sets both flags together, and dead: false clears both to bring the player back.
    /// </summary>
    static void Kill(PlayerAvatar avatar, bool dead = true) { Disabled(avatar) = dead; Triggered(Head(avatar)) = dead; }

    /// <summary>
    /// Returns the newest payload sent with the code. LINQ's Last throws if nothing with that code
    /// was sent.
    /// </summary>
    static object[] LastSent(byte code) => (object[])Network.Sent.Last(s => s.code == code).content;

    static TextMeshProUGUI Label(string name) =>
        Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault(t => t.name == name);

    /// <summary>
    /// Returns null when the prompt is missing or hidden, so the asserts tell hidden apart from
    /// empty.
    /// </summary>
    static string Prompt() => Label("Respawn Prompt") is { } p && p.gameObject.activeSelf ? p.text : null;

    void Leave()
    {
        Object.Destroy(world);
        // Clears the item owners kept across the run, so later tests start with none.
        Ownership.ResetRun();
        Network.GoOffline();
        Network.ClearSent();
        Engine.RunSeconds(4.1f);   // lets any message run out
    }

    [Fact]
    public void DeadHostRespawnsWithFullHealthAndProtection()
    {
        var me = World(1, "Host", 1001);
        Kill(me);
        // The prompt shows after about a second dead.
        Engine.RunSeconds(1.1f);
        Assert.Equal("Press <b>[R]</b> to respawn", Prompt());

        // On the host, R sends the rise at once with view 1001 and 5 s, without asking anyone.
        Engine.Press(KeyCode.R); Engine.Frame(); Engine.Release(KeyCode.R);
        Assert.Equal(new object[] { Tag, 1001, 5f }, LastSent(187));
        Engine.RunSeconds(1.5f);
        // 1.5 s into the 5 s rise, 3.5 s are left and the prompt shows 4: the remaining time
        // rounds up.
        Assert.Equal("Respawning in 4...", Prompt());
        Assert.NotNull(GameObject.Find("Hands Off My Loot Respawn Glow"));
        // The rise works through the death head: zero gravity and an upward speed.
        Assert.True(HeadBody(Head(me)).zeroGravityTimer > 0f && HeadBody(Head(me)).rb.linearVelocity.y > 0f);

        // 5.2 s after the press the rise is over: the avatar is enabled at 100 health, and the
        // message announces 3 s of protection.
        Engine.RunSeconds(3.7f);
        Assert.False(Disabled(me));
        Assert.Equal(100, me.playerHealth.health);
        Assert.Equal(new object[] { Tag, 1001, 3f, true }, LastSent(188));
        Assert.True(me.playerHealth.invincibleTimer > 2f);
        Assert.True(PluginFixture.Log.Has("Host respawned with 100 health."));
        Leave();
    }

    [Fact]
    public void HostRefusesInOrderAndOnlyToTheAsker()
    {
        World(1, "Host", 1001);
        var bob = Avatar(2001, 2);
        // Each refusal goes back only to actor 2, the one who asked, with the reason as the third
        // field.
        void Refused(int viewId, string reason)
        {
            Network.Deliver(186, new object[] { Tag, viewId }, 2);
            Engine.Frame();
            Assert.Equal(new object[] { Tag, viewId, reason }, LastSent(189));
            Assert.Equal(new[] { 2 }, Network.Sent.Last().options.TargetActors);
        }
        // Each step adds a failing condition while the earlier ones stay. The replies show the on
        // switch is checked before the shop setting, and the shop setting before the loading
        // state.
        Refused(2001, "You're already back.");
        Kill(bob);
        // View 1001 is the host's avatar, not one owned by actor 2, so it counts as not found.
        Refused(1001, "The host couldn't find your player.");
        GameDirector.instance.currentState = GameDirector.gameState.Load;
        Refused(2001, "Wait until everyone has loaded in.");
        Plugin.RespawnInShop.Value = false;
        Refused(2001, "The host has respawning turned off here.");
        Plugin.RespawnEnabled.Value = false;
        Refused(2001, "The host has respawning turned off.");
        // Restores both settings for the other tests in the shared fixture.
        Plugin.RespawnEnabled.Value = Plugin.RespawnInShop.Value = true;
        Leave();
    }

    [Fact]
    public void RiseIsCancelledWhenThePlayerIsBackAnotherWay()
    {
        World(1, "Host", 1001);
        var bob = Avatar(2001, 2);
        Kill(bob);
        Network.Deliver(186, new object[] { Tag, 2001 }, 2);
        Engine.RunFrames(2);
        // Two frames after Bob's request the host starts his 5 s rise.
        Assert.Equal(new object[] { Tag, 2001, 5f }, LastSent(187));
        // When Bob comes back some other way, the next frame cancels the rise with 0 s and false.
        Kill(bob, dead: false);
        Engine.Frame();
        Assert.Equal(new object[] { Tag, 2001, 0f, false }, LastSent(188));
        Leave();
    }

    [Fact]
    public void ClientAsksTheHostAndGivesUpWithoutAnswer()
    {
        Kill(World(2, "Bob", 2001));
        Engine.RunSeconds(1.1f);
        Engine.Press(KeyCode.R); Engine.Frame(); Engine.Release(KeyCode.R);
        // A client only asks: the request carries the tag and its view, with no duration.
        Assert.Equal(new object[] { Tag, 2001 }, LastSent(186));
        Assert.Equal("Respawning...", Prompt());
        // With no reply for 3.1 s, the client gives up, shows a notice and logs it.
        Engine.RunSeconds(3.1f);
        Assert.StartsWith("No answer from the host.", Prompt());
        Assert.True(PluginFixture.Log.Has("Respawn: no answer from the host"));
        Leave();
    }

    // An item Bob bought and the host's own avatar (1001) tries to take.
    [Fact]
    public void BoughtItemIsLockedToItsBuyer()
    {
        World(1, "Host", 1001);
        Avatar(2001, 2);
        var shopItem = new GameObject("Shop item");
        shopItem.AddComponent<ItemAttributes>().item = Asset("Health Upgrade");
        // Bob (2001) grabs the shop item, and clearing the shopping list at the extraction point
        // records Bob as its buyer.
        shopItem.AddComponent<PhysGrabObject>().GrabPlayerAddRPC(2001);
        GameAccess.ShoppingList(ShopManager.instance).Add(shopItem.GetComponent<ItemAttributes>());
        world.AddComponent<ExtractionPoint>().DestroyAllPhysObjectsInShoppingList();

        var truckItem = Item("Health Upgrade", 7);
        var grab = truckItem.AddComponent<PhysGrabObject>();
        var toggle = truckItem.AddComponent<ItemToggle>();
        truckItem.AddComponent<ItemUpgrade>();
        // The purchase put exactly one entry in the stats items, and its key is the bought item's
        // name.
        string name = StatsManager.instance.items.Keys.Single();
        world.AddComponent<PunManager>().SetItemNameLOGIC(name, 7);
        // Naming the truck item after the purchase makes the host announce Bob (actor 2) as its
        // owner.
        Assert.Equal(new object[] { Tag, name, 2, "Bob", true, true, true }, LastSent(190));

        // The host's own grab is refused while the item waits for Bob.
        grab.GrabStartedRPC(1001);
        Assert.Empty(grab.playerGrabbing);
        grab.GrabStartedRPC(2001);
        // Once Bob has grabbed it, the owner message goes out again with its fifth field false,
        // and after that the host may grab too.
        grab.GrabPlayerAddRPC(2001);
        Assert.Equal(new object[] { Tag, name, 2, "Bob", false, true, true }, LastSent(190));
        grab.GrabStartedRPC(1001);
        Assert.Equal(2, grab.playerGrabbing.Count);

        // The host's toggle is refused and the prompt names the buyer; Bob's own toggle works.
        toggle.ToggleItem(true, 1001);
        Assert.False(toggle.toggleState);
        Engine.Frame();
        Assert.Equal("Only Bob can use this upgrade.", Prompt());
        toggle.ToggleItem(true, 2001);
        Assert.True(toggle.toggleState);
        // Using the upgrade sends the name with the tag alone, the form also sent when the run
        // resets.
        truckItem.GetComponent<ItemUpgrade>().PlayerUpgrade();
        Assert.Equal(new object[] { Tag, name }, LastSent(191));
        Leave();
    }

    GameObject Item(string itemName, int viewId)
    {
        var go = new GameObject(itemName);
        go.transform.SetParent(world.transform);
        go.AddComponent<PhotonView>().ViewID = viewId;
        go.AddComponent<ItemAttributes>().item = Asset(itemName);
        return go;
    }

    static Item Asset(string itemName)
    {
        var asset = ScriptableObject.CreateInstance<Item>();
        asset.itemName = itemName;
        return asset;
    }

    [Fact]
    public void HostSettingsOffFreeItemsAndResetForgetsThem()
    {
        // Bob is the local player and not the host here.
        World(2, "Bob", 2001);
        var grab = Item("Gun", 8).AddComponent<PhysGrabObject>();
        world.AddComponent<PunManager>().SetItemNameLOGIC("Gun/1", 8);
        // Sends an owner claim naming the host for Gun/1 from the given actor; the sixth field is
        // the sender's enabled setting.
        void Owner(int sender, bool enabled) => Network.Deliver(190, new object[] { Tag, "Gun/1", 1, "Host", true, enabled, true }, sender);

        Owner(2, true);   // only the host's word counts
        Engine.Frame();
        // The grabber counts go 1, 1, 2: Bob may grab after the non-host claim, is refused after
        // the host's claim, and may grab again once the host's setting is off.
        grab.GrabStartedRPC(2001);
        Assert.Single(grab.playerGrabbing);
        Owner(1, true);
        Engine.Frame();
        grab.GrabStartedRPC(2001);
        Assert.Single(grab.playerGrabbing);
        Owner(1, false);
        Engine.Frame();
        grab.GrabStartedRPC(2001);
        Assert.Equal(2, grab.playerGrabbing.Count);

        Network.SetMaster(2);   // now the host: its own settings go out with every claim
        Engine.Frame();
        Assert.Equal(new object[] { Tag, "Gun/1", 1, "Host", true, true, true }, LastSent(190));
        // A progress reset makes the host forget every owner, sending the name and tag alone.
        world.GetComponent<RunManager>().ResetProgress();
        Assert.Equal(new object[] { Tag, "Gun/1" }, LastSent(191));
        Leave();
    }

    [Fact]
    public void WaitingItemInViewShowsItsOwnersName()
    {
        // Bob is the local player, with a main camera at the origin and the item 5 m straight
        // ahead.
        World(2, "Bob", 2001);
        var camera = new GameObject("Camera");
        camera.transform.SetParent(world.transform);
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        Item("Gun", 8).transform.position = new Vector3(0f, 0f, 5f);
        world.AddComponent<PunManager>().SetItemNameLOGIC("Gun/1", 8);
        Network.Deliver(190, new object[] { Tag, "Gun/1", 1, "Host", true, true, true }, 1);
        // Two frames let the claim arrive and the tag appear.
        Engine.RunFrames(2);

        var label = Label("Owner Tag");
        Assert.True(label.gameObject.activeSelf);
        Assert.Equal("Host", label.text);
        // The item lies on the camera's axis, so the tag is centered across the screen and sits
        // above the middle.
        Assert.Equal(0.5f, label.rectTransform.anchorMin.x, 3);
        Assert.True(label.rectTransform.anchorMin.y > 0.5f);

        // With tags turned off, the label hides on the next frame.
        Plugin.ShowOwnerTags.Value = false;
        Engine.Frame();
        Assert.False(label.gameObject.activeSelf);
        Plugin.ShowOwnerTags.Value = true;
        Leave();
    }
}
