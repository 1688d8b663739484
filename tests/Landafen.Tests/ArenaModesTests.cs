/*
 * Arena Modes. Each test has a host with other players in the room, the run's levels and two
 * avatars, taken down after it, when the module's settings go back to their defaults.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landafen.ArenaModes;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;
using Arenas = Landafen.ArenaModes.Plugin;
using Object = UnityEngine.Object;

namespace Landafen.Tests;

/// <summary>
/// Putting the class in the "Plugin" collection makes xUnit run it one test at a time alongside the
/// other classes in that collection. That matters because these tests change static settings, the
/// network room and the global avatar.
/// </summary>
[Collection("Plugin")]
public class ArenaModesTests : System.IDisposable
{
    /// <summary>
    /// Holds every object made through Keep so that Dispose can destroy them all, including item
    /// prefabs and avatars.
    /// </summary>
    readonly List<Object> made = new();
    readonly RunManager run;
    readonly ItemManager items;
    readonly StatsManager stats;
    readonly PlayerAvatar host, other;
    /// <summary>
    /// The run manager is given these four levels, and the tests check run.levelCurrent against
    /// them by reference with Assert.Same.
    /// </summary>
    readonly Level menu = new() { name = "Menu" }, truck = new() { name = "Truck" }, shop = new() { name = "Shop" }, arenaLevel = new() { name = "Arena" };

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with a fresh game object,
    /// room and pair of avatars.
    /// </summary>
    public ArenaModesTests()
    {
        var game = Keep(new GameObject("Game"));
        (run, items, stats) = (game.AddComponent<RunManager>(), game.AddComponent<ItemManager>(), game.AddComponent<StatsManager>());
        game.AddComponent<PunManager>();
        (run.levelLobbyMenu, run.levelLobby, run.levelShop, run.levelArena) = (menu, truck, [shop], [arenaLevel]);
        // The local player is actor 1, named Host, with Bo as actor 2 and Cy as actor 3. Tests
        // switch this client to a non-host by calling Network.SetMaster(2).
        Network.JoinRoom(1, "Host", 1, (2, "Bo"), (3, "Cy"));
        // PlayerAvatar.instance is the local avatar, and Dispose clears it again.
        PlayerAvatar.instance = host = NewAvatar(1, "Host");
        other = NewAvatar(2, "Bo");
    }

    /// <summary>
    /// Ends the arena first and then resets every ArenaModes entry to its default, because the
    /// tests set Mode, fuse, warning and reward values directly. After that it leaves the room and
    /// clears the sent-message log, so the next test's Sent lists start empty.
    /// </summary>
    public void Dispose()
    {
        ArenaTest.Finish();
        PlayerAvatar.instance = null;
        foreach (var entry in LandafenPlugin.Modules.Single(m => m.Id == "ArenaModes").Entries) entry.BoxedValue = entry.DefaultValue;
        Network.GoOffline();
        Network.ClearSent();
        // Destroys the kept objects and any spawned "(Clone)" network objects a test left behind.
        foreach (var o in made.Concat(Clones())) Object.Destroy(o);
        // Destruction only lands at the end of a frame, so two frames are run before the next test
        // begins.
        Engine.RunFrames(2);
    }

    T Keep<T>(T o) where T : Object
    {
        // DontDestroyOnLoad keeps these objects alive through the level changes that
        // run.ChangeLevel causes.
        Object.DontDestroyOnLoad(o);
        made.Add(o);
        return o;
    }

    /// <summary>
    /// Writes a field by name through reflection on the object's runtime type. This reaches private
    /// fields such as PlayerTumble's rigidbody and an avatar's name or steam id.
    /// </summary>
    static void Set(object o, string field, object value) => AccessTools.Field(o.GetType(), field).SetValue(o, value);

    // Each avatar stands 10 m from the last.
    PlayerAvatar NewAvatar(int actor, string name)
    {
        var go = Keep(new GameObject(name));
        // Puts Host at x = 10, Bo at x = 20 and Cy at x = 30.
        go.transform.position = new Vector3(10f * actor, 0f, 0f);
        var (avatar, tumble) = (go.AddComponent<PlayerAvatar>(), go.AddComponent<PlayerTumble>());
        (avatar.photonView, avatar.physGrabber) = (go.AddComponent<PhotonView>(), go.AddComponent<PhysGrabber>());
        // Gives the avatar's view to this actor number, which is the number the potato messages
        // and Modes.ByActor use.
        Network.SetOwner(avatar.photonView, actor);
        Set(tumble, "rb", go.AddComponent<Rigidbody>());
        // The steam ids come out as "steam1", "steam2" and so on, matching the keys the
        // between-levels test uses in playerHealth and playerUpgrades.
        foreach (var (field, value) in new (string, object)[] { ("tumble", tumble), ("playerName", name), ("steamID", "steam" + actor) }) Set(avatar, field, value);
        return avatar;
    }

    /// <summary>
    /// Makes an Item whose prefab has the given extra components and registers it at
    /// "Items/&lt;name&gt;", so a spawn by that path can find it. The hot potato test later
    /// registers null at the same path so that the spawn fails.
    /// </summary>
    Item NewItem(string name, Item.ItemType type, params System.Type[] parts)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        (item.name, item.itemName, item.itemType) = (name, name, type);
        item.prefab = new PrefabRef { ResourcePath = "Items/" + name, Prefab = Keep(new GameObject(name, parts)) };
        Engine.RegisterResource(item.prefab.ResourcePath, item.prefab.Prefab);
        return item;
    }

    // Three rings, each with a renderer and a light that is off, and six item spots.
    static Arena NewArena(params Item[] mid)
    {
        var arena = new GameObject("Arena").AddComponent<Arena>();
        // Modes.ItemVolumes returns a reference to the arena's field, so assigning to the call
        // sets the field itself.
        var spots = Modes.ItemVolumes(arena) = new GameObject("Spots").transform;
        // Six spots, which matches the six items expected whenever the arena falls back to
        // spawning its normal items.
        for (int i = 0; i < 6; i++) new GameObject("Spot").transform.SetParent(spots);
        for (int i = 0; i < 3; i++) Modes.Platforms(arena).Add(new GameObject("Ring", typeof(MeshRenderer), typeof(Light)).AddComponent<ArenaPlatform>());
        // The rings and spots are parented under the arena so that GetComponentsInChildren finds
        // their lights and EndArena's destroy removes them too.
        foreach (var t in Modes.Platforms(arena).Select(p => p.transform).Append(spots)) t.SetParent(arena.transform);
        foreach (var light in arena.GetComponentsInChildren<Light>()) light.enabled = false;
        // These are the mid items that SpawnMidWeapons draws from.
        Modes.ItemsMid(arena).AddRange(mid);
        return arena;
    }

    // One frame for the destroy, one for the controller to see the arena gone.
    static void EndArena(Arena arena)
    {
        // Spawned clones are destroyed along with the arena, so counts in the next loop pass start
        // from zero.
        foreach (var o in Clones().Append(arena.gameObject)) Object.Destroy(o);
        Engine.RunFrames(2);
    }

    /// <summary>
    /// Unity appends "(Clone)" to an instantiated object's name; that suffix plus a PhotonView is
    /// how spawned network objects are told apart from the kept ones.
    /// </summary>
    static IEnumerable<GameObject> Clones() =>
        Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None).Where(v => v.name.EndsWith("(Clone)")).Select(v => v.gameObject);

    static int Spawned(Item item) => Clones().Count(c => c.name == item.name + "(Clone)");

    // The arguments of each message of a kind that this client sent, in order.
    static List<object[]> Sent(string kind) => Network.Sent.Where(s => s.code == Net.Code && ((object[])s.content)[0] as string == kind)
        .Select(s => (object[])((object[])s.content)[1]).ToList();

    /// <summary>
    /// The first argument of the latest "potato" message is the carrier's actor number. A value of
    /// -1 means nobody holds the bomb.
    /// </summary>
    static int Holder() => (int)Sent("potato").Last()[0];

    [Fact]
    public void EachArenaPlaysTheHostsModeAndClientsPlayTheHostsPick()
    {
        // With true as the second argument, the change lands on the arena level, as the next
        // assertion checks.
        run.ChangeLevel(false, true);
        Assert.Same(arenaLevel, run.levelCurrent);
        Engine.Frame();
        var arena = NewArena();
        // Five frames give the host time to resolve its setting into a concrete mode and announce
        // it.
        Engine.RunFrames(5);
        var pick = Modes.Current;
        // The host plays an actual mode, never Random, and it is not Classic either.
        Assert.DoesNotContain(pick, new[] { ArenaMode.Random, ArenaMode.Classic });
        // The announcement is the only message sent; its content is kept so it can be replayed to
        // a client below.
        var sent = Network.Sent.Single().content;
        EndArena(arena);

        // The host's message as a client gets it; a message from anyone else is dropped.
        Network.SetMaster(2);
        Network.Deliver(Net.Code, sent, 2);
        // Actor 1 is no longer master, so its "mode" message naming pick + 1 is ignored and
        // Current stays at pick.
        Network.Deliver(Net.Code, new object[] { "mode", new object[] { (int)(pick + 1) } }, 1);
        arena = NewArena();
        Engine.Frame();
        Assert.Equal(pick, Modes.Current);
        EndArena(arena);
        // Once the arena is gone, the mode drops to Off.
        Assert.Equal(ArenaMode.Off, Modes.Current);
    }

    [Fact]
    public void ModesPlaceTheirOwnItemsAndMidDropsOrKeepTheGamesOwn()
    {
        var (gun, bat, cart, orb) = (NewItem("Gun", Item.ItemType.Gun), NewItem("Bat", Item.ItemType.Melee), NewItem("Cart", Item.ItemType.Cart), NewItem("Orb", 0));
        stats.itemDictionary["bat"] = bat;
        stats.itemDictionary["battery"] = NewItem("Battery", 0);
        // Each row gives the mode, whether the arena has a gun, the item the mode places, and how
        // many. Shootout and BatterUp place 4, Sumo places 1 cart, HotPotato places none, and
        // Classic or a gunless Shootout places the 6 normal orbs.
        foreach (var (mode, guns, item, count) in new[] { (ArenaMode.Shootout, true, gun, 4), (ArenaMode.BatterUp, true, bat, 4),
            (ArenaMode.Sumo, true, cart, 1), (ArenaMode.HotPotato, true, orb, 0), (ArenaMode.Classic, true, orb, 6), (ArenaMode.Shootout, false, orb, 6) })
        {
            Arenas.Mode.Value = mode;
            var arena = NewArena(orb);
            if (guns) Modes.ItemsGuns(arena).Add(gun);
            Modes.ItemsCarts(arena).Add(cart);
            Engine.Frame();
            // The count equals the total number of clones, so the mode places its own item and
            // nothing else.
            Assert.Equal((count, count), (Spawned(item), Clones().Count()));
            arena.SpawnMidWeapons();
            // Shootout, BatterUp and Classic each drop one more item in the middle, so a gunless
            // Shootout goes from 6 orbs to 7. Sumo and HotPotato drop nothing extra.
            Assert.Equal(count + (mode is ArenaMode.Shootout or ArenaMode.BatterUp or ArenaMode.Classic ? 1 : 0), Spawned(item));
            EndArena(arena);
        }
        // Only the gunless Shootout row produces this fallback line.
        Assert.True(PluginFixture.Log.Has("Shootout: couldn't find any guns, so the arena spawns its normal items."));
    }

    [Fact]
    public void TheLobbyArenaButtonTakesEveryoneToAnArenaAndBack()
    {
        var orb = NewItem("Orb", 0);
        (run.levelCurrent, items.purchasedItems) = (menu, [orb]);
        var lobby = Menus.OpenLobbyMenu(withModsButton: false);
        Engine.RunFrames(2);
        var (button, anchor) = (Menus.Find<REPOButton>(lobby, "Arena"), Menus.Find<REPOButton>(lobby, "Landafen"));
        Assert.True(button.gameObject.activeSelf);
        // The Arena button sits 24 units to the right of the end of the Landafen button's label.
        Assert.Equal(anchor.rectTransform.localPosition.x + anchor.GetLabelSize().x + 24f, button.rectTransform.localPosition.x);
        button.Click();
        // The Arena button opens a page of mode buttons. Choosing one asks for confirmation before
        // the level changes.
        Menus.Find<REPOButton>(Menus.OpenPages.Last().transform, "Hot Potato").Click();
        Assert.Equal("Play Hot Potato?", Menus.PopupHeader);
        Menus.AnswerPopup(confirm: true);
        Engine.Frame();
        Assert.Same(arenaLevel, run.levelCurrent);
        // While the arena runs, the room is both closed and hidden.
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen || PhotonNetwork.CurrentRoom.IsVisible);

        var arena = NewArena();
        Engine.Frame();
        // A Hot Potato arena gets 45 seconds on its ring timer.
        Assert.Equal((ArenaMode.HotPotato, 45f), (Modes.Current, Modes.RingSeconds(arena)));
        Assert.Empty(items.purchasedItems);
        SemiFunc.SaveFileSave();
        SemiFunc.StatSetSaveLevel(5);
        // During a lobby arena, neither the save file nor the save level changes.
        Assert.Equal((0, 0), (stats.saveFileWrites, stats.saveLevel));

        run.ChangeLevel(false, false);
        Assert.Same(menu, run.levelCurrent);
        // Leaving the arena gives back the purchases, and saving writes once again.
        Assert.Equal([orb], items.purchasedItems);
        SemiFunc.SaveFileSave();
        Assert.Equal(1, stats.saveFileWrites);

        Engine.Frame();
        // With actor 2 as master, this client is no longer host, so the button is hidden, and
        // clicking it only brings up an "Arena" popup.
        Network.SetMaster(2);
        lobby = Menus.OpenLobbyMenu(withModsButton: false);
        Engine.RunFrames(2);
        button = Menus.Find<REPOButton>(lobby, "Arena");
        Assert.False(button.gameObject.activeSelf);
        button.Click();
        Assert.Equal("Arena", Menus.PopupHeader);
        Menus.AnswerPopup(confirm: true);
        Object.Destroy(lobby.gameObject);
    }

    [Fact]
    public void HotPotatoPassesTheBombUntilTheFuseRunsOut()
    {
        var players = new[] { host, other, NewAvatar(3, "Cy") };
        var grenade = stats.itemDictionary["grenade"] = NewItem("Grenade", Item.ItemType.Grenade,
            typeof(PhysGrabObject), typeof(ItemToggle), typeof(ItemGrenade), typeof(ItemEquippable), typeof(ItemGrenadeExplosive));
        (Arenas.Mode.Value, Arenas.PotatoFuseMin.Value, Arenas.PotatoFuseMax.Value) = (ArenaMode.HotPotato, 6, 6);
        NewArena();
        Engine.RunSeconds(4.05f);
        // The round's arguments are the carrier's actor number, the server timestamp at which the
        // fuse ends, and the prop's view id.
        var round = Sent("potato").Single();
        var (carrier, prop) = (Modes.ByActor((int)round[0]), PhotonView.Find((int)round[2]).gameObject);
        // The fuse end lies just under 6000 ms after the current server time, because the round
        // started a little before 4.05 s.
        Assert.InRange((int)round[1] - PhotonNetwork.ServerTimestamp, 5900, 6000);
        Assert.Equal(carrier.transform.position + new Vector3(0f, 1.3f, 1.2f), prop.transform.position);
        Assert.StartsWith("<color=#FFB040>" + (carrier == host ? "YOU HAVE" : Modes.NameOf(carrier).ToUpper() + " HAS") + " THE BOMB", ModeHud.Status);
        // The status ends with the whole seconds left, which is still 6.
        Assert.EndsWith("  6</color>", ModeHud.Status);
        Assert.Equal(carrier == host, host.physGrabber.grabbed);
        var (toggle, fuse, equip) = (prop.GetComponent<ItemToggle>(), prop.GetComponent<ItemGrenade>(), prop.GetComponent<ItemEquippable>());
        toggle.ToggleItem(true, 1);
        fuse.TickStart();
        equip.RequestEquip(0, 1);
        // While the bomb is held, the prop can't be switched on, armed or equipped.
        Assert.False(toggle.toggleState || fuse.isActive || (bool)AccessTools.Field(equip.GetType(), "isEquipped").GetValue(equip));

        // Into the prop: the bomb goes over, and back only after 2 s.
        var taker = carrier == host ? other : host;
        // Both players stand 1 m below the prop, so they touch each other.
        taker.transform.position = carrier.transform.position = prop.transform.position + Vector3.down;
        // After 0.8 s the bomb has passed to the taker. It stays there at 2.3 s and returns to the
        // carrier by 3.0 s.
        Engine.RunSeconds(0.8f);
        Assert.Equal((Modes.Actor(taker), taker == host), (Holder(), host.physGrabber.grabbed));
        Engine.RunSeconds(1.5f);
        Assert.Equal(Modes.Actor(taker), Holder());
        Engine.RunSeconds(0.7f);
        Assert.Equal(Modes.Actor(carrier), Holder());
        // Moving the taker 5 m away stops any further passing.
        taker.transform.position += Vector3.right * 5f;

        // By now 0.8 + 1.5 + 0.7 + 3.05 = 6.05 s have gone by since the round began, which is past
        // the 6 s fuse, so the bomb goes off on the carrier.
        Engine.RunSeconds(3.05f);
        Assert.Equal(Modes.Actor(carrier), (int)Sent("boom").Single()[0]);
        Assert.True(prop == null && carrier.GetComponent<PlayerTumble>().tumbleForce.y > 10f);
        // The next round has no prop, as the spawn fails: passing by touch, and the fuse still counts.
        Engine.RegisterResource(grenade.prefab.ResourcePath, null);
        // The carrier is out once the blast is over. The new round sends a single potato message
        // with its deadline and -1 as the prop id, because no prop was spawned.
        Engine.RunSeconds(7f);
        Assert.False(Modes.IsAlive(carrier));
        var second = Sent("potato").Last();
        Assert.Equal((1, -1), (Sent("potato").Count(p => (int)p[1] == (int)second[1]), (int)second[2]));
        var holder = Modes.ByActor(Holder());
        // Of the three players, only the holder and one other are still alive.
        var bystander = players.Single(a => Modes.IsAlive(a) && a != holder);
        // Standing 1 m away counts as a touch, so the bomb passes within 1 s even though there is
        // no prop.
        bystander.transform.position = holder.transform.position + Vector3.right;
        Engine.RunSeconds(1f);
        Assert.Equal(Modes.Actor(bystander), Holder());
        holder.PlayerDeath(-1);
        Engine.Frame();
        // When the holder dies, a message is sent with no carrier, no deadline and no prop.
        Assert.Equal(new object[] { -1, 0, -1 }, Sent("potato").Last());
    }

    [Fact]
    public void ColorDropSinksEveryPlatformButTheCalledColour()
    {
        Arenas.Mode.Value = ArenaMode.ColorDrop;
        var arena = NewArena();
        // Removing two rings leaves just one, so the mode logs its fallback once and sends no
        // "color" rounds.
        Modes.Platforms(arena).RemoveRange(1, 2);
        Engine.RunSeconds(4f);
        Assert.Single(PluginFixture.Log.Lines, l => l.Contains("Color Drop needs at least two floor rings; this arena plays normally."));
        Assert.Empty(Sent("color"));
        EndArena(arena);

        Arenas.ColorWarnSeconds.Value = 2f;
        var rings = Modes.Platforms(NewArena());
        Engine.RunSeconds(3.05f);
        // The arguments are a round number, the colour of each ring, the called colour, and the
        // server time at which the warning ends.
        var round = Sent("color").Single();
        // The warning ends about 2000 ms ahead, following ColorWarnSeconds = 2.
        Assert.InRange((int)round[3] - PhotonNetwork.ServerTimestamp, 1900, 2000);
        Engine.Frame();
        Assert.Matches("^<color=#[0-9A-F]{6}>GET TO [A-Z]+!  2</color>$", ModeHud.Status);
        var lights = rings.Select(r => r.GetComponent<Light>()).ToList();
        Assert.Equal(3, lights.Where(l => l.enabled).Select(l => l.color).Distinct().Count());
        // Each ring glows with its light's colour multiplied by 1.6.
        Assert.All(rings, r => Assert.Equal(r.GetComponent<Light>().color * 1.6f, r.GetComponent<MeshRenderer>().material.GetColor("_EmissionColor")));
        Engine.RunSeconds(2.6f);
        // Once the 2 s warning has passed, every ring whose colour differs from the called one
        // sits at y = -14, while the called ring stays at 0.
        Assert.Equal(rings.Select((r, i) => ((int[])round[1])[i] == (int)round[2] ? 0f : -14f), rings.Select(r => r.transform.position.y));
        Engine.RunSeconds(3.6f);
        // 3.6 s later the rings are back at 0, with no glow, and their lights are off and white.
        Assert.All(rings, r => Assert.Equal((0f, Color.black), (r.transform.position.y, r.GetComponent<MeshRenderer>().material.GetColor("_EmissionColor"))));
        Assert.All(lights, l => Assert.Equal((false, Color.white), (l.enabled, l.color)));
        Engine.RunSeconds(1.5f);
        Assert.Equal(2, (int)Sent("color").Last()[0]);
        // The next round carries 2 as its round number, and its deadline falls about 7.4 s after
        // the first one.
        Assert.InRange((int)Sent("color").Last()[3] - (int)round[3], 7390, 7430);
        // A player at y = -6 has fallen below the floor and is out.
        other.transform.position = Vector3.down * 6f;
        Engine.Frame();
        Assert.False(Modes.IsAlive(other));
    }

    [Fact]
    public void AMinigameBetweenLevelsRewardsTheWinnerAndPutsTheRunBack()
    {
        var orb = NewItem("Orb", 0);
        (run.levelCurrent, run.levelsCompleted, items.purchasedItems) = (shop, 3, [orb]);
        (stats.playerHealth["steam1"], stats.playerHealth["steam2"]) = (100, 80);
        (Arenas.BetweenMode.Value, Arenas.WinnerUpgrades.Value) = (ArenaMode.Sumo, 8);
        // Leaving the shop with BetweenMode set sends the run to the arena rather than onward.
        run.ChangeLevel(false, false);
        Assert.Equal((arenaLevel, 2), (run.levelCurrent, stats.saveLevel));
        Engine.Frame();
        var ring = Modes.Platforms(NewArena())[0].transform;
        Engine.Frame();
        Assert.Equal(ArenaMode.Sumo, Modes.Current);
        Assert.Empty(items.purchasedItems);
        Engine.RunSeconds(Arenas.SumoRingSeconds.Value - 0.1f);
        // The Sumo ring holds until SumoRingSeconds and then drops to y = -30.
        Assert.Equal((1, 0f), (Modes.State, ring.position.y));
        Engine.RunSeconds(0.2f);
        Assert.Equal((2, -30f), (Modes.State, ring.position.y));
        stats.playerHealth["steam1"] = 5;
        SemiFunc.SaveFileSave();
        // With Bo dead, Host is the last one standing. The host's save made just before this
        // writes nothing.
        other.PlayerDeath(-1);
        Engine.RunFrames(3);
        Assert.Equal((8, 0), (Modes.State, stats.saveFileWrites));
        // WinnerUpgrades = 8 gives the winner one level in each of eight upgrades.
        Assert.Equal(8, stats.playerUpgrades.Values.Count(u => u["steam1"] == 1));
        Assert.Contains(Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None), t => t.text == "You win!");

        run.ChangeLevel(false, false);
        // After the minigame the run goes on to the truck. Bo's health is back at 80, and the 5
        // Host had in the arena is not kept.
        Assert.Equal((truck, 120, 80), (run.levelCurrent, stats.playerHealth["steam1"], stats.playerHealth["steam2"]));
        Assert.Equal([orb], items.purchasedItems);
    }
}
