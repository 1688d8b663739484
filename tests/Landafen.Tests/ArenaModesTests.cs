/*
 * Arena Modes. Each test has a host with a second player in the room, the run's levels and both
 * avatars, taken down after it.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landafen.ArenaModes;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;
using Arenas = Landafen.ArenaModes.Plugin;
using Object = UnityEngine.Object;

namespace Landafen.Tests;

[Collection("Plugin")]
public class ArenaModesTests : System.IDisposable
{
    static readonly AccessTools.FieldRef<PlayerAvatar, string> PlayerName = AccessTools.FieldRefAccess<PlayerAvatar, string>("playerName");
    readonly List<Object> made = new();
    readonly RunManager run;
    readonly ItemManager items;
    readonly StatsManager stats;
    readonly Level menu = NewLevel("Menu"), truck = NewLevel("Truck"), shop = NewLevel("Shop"), arenaLevel = NewLevel("Arena");

    public ArenaModesTests()
    {
        var game = Keep(new GameObject("Game"));
        (run, items, stats) = (game.AddComponent<RunManager>(), game.AddComponent<ItemManager>(), game.AddComponent<StatsManager>());
        (run.levelLobbyMenu, run.levelLobby, run.levelShop, run.levelArena) = (menu, truck, [shop], [arenaLevel]);
        Network.JoinRoom(1, "Host", 1, (2, "Bo"));
        NewAvatar(1, "Host");
        NewAvatar(2, "Bo");
    }

    public void Dispose()
    {
        ArenaTest.Finish();
        Arenas.Mode.Value = ArenaMode.Random;
        Network.GoOffline();
        Network.ClearSent();
        foreach (var o in made.Concat(Clones())) Object.Destroy(o);
        Engine.RunFrames(2);
    }

    static Level NewLevel(string name)
    {
        var l = ScriptableObject.CreateInstance<Level>();
        l.name = name;
        return l;
    }

    T Keep<T>(T o) where T : Object
    {
        Object.DontDestroyOnLoad(o);
        made.Add(o);
        return o;
    }

    PlayerAvatar NewAvatar(int actor, string name)
    {
        var avatar = Keep(new GameObject(name)).AddComponent<PlayerAvatar>();
        avatar.photonView = avatar.gameObject.AddComponent<PhotonView>();
        Network.SetOwner(avatar.photonView, actor);
        PlayerName(avatar) = name;
        return avatar;
    }

    Item NewItem(string name, Item.ItemType type)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        (item.name, item.itemName, item.itemType) = (name, name, type);
        item.prefab = new PrefabRef { ResourcePath = "Items/" + name };
        Engine.RegisterResource(item.prefab.ResourcePath, Keep(new GameObject(name)));
        return item;
    }

    // Three rings and six item spots; Start runs on the next frame.
    static Arena NewArena(params Item[] mid)
    {
        var arena = new GameObject("Arena").AddComponent<Arena>();
        var spots = Modes.ItemVolumes(arena) = new GameObject("Spots").transform;
        for (int i = 0; i < 6; i++) new GameObject("Spot").transform.SetParent(spots);
        for (int i = 0; i < 3; i++) Modes.Platforms(arena).Add(new GameObject("Ring").AddComponent<ArenaPlatform>());
        foreach (var t in Modes.Platforms(arena).Select(p => p.transform).Append(spots)) t.SetParent(arena.transform);
        Modes.ItemsMid(arena).AddRange(mid);
        return arena;
    }

    // One frame for the destroy, one for the controller to see the arena gone.
    static void EndArena(Arena arena)
    {
        foreach (var o in Clones().Append(arena.gameObject)) Object.Destroy(o);
        Engine.RunFrames(2);
    }

    static IEnumerable<GameObject> Clones() =>
        Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None).Where(v => v.name.EndsWith("(Clone)")).Select(v => v.gameObject);

    static int Spawned(Item item) => Clones().Count(c => c.name == item.name + "(Clone)");

    [Fact]
    public void EachArenaPlaysTheHostsModeAndClientsPlayTheHostsPick()
    {
        Arenas.Mode.Value = ArenaMode.Sumo;
        run.ChangeLevel(false, true);
        Assert.Same(arenaLevel, run.levelCurrent);
        Engine.Frame();
        var arena = NewArena();
        Engine.Frame();
        Assert.Equal(ArenaMode.Sumo, Modes.Current);
        var ring = Modes.Platforms(arena)[0].transform;
        Engine.RunSeconds(Arenas.SumoRingSeconds.Value - 0.1f);
        Assert.Equal((1, 0f), (Modes.State, ring.position.y));
        Engine.RunSeconds(0.2f);
        Assert.Equal((2, -30f), (Modes.State, ring.position.y));
        EndArena(arena);

        Arenas.Mode.Value = ArenaMode.Random;
        arena = NewArena();
        Engine.RunFrames(5);
        var pick = Modes.Current;
        Assert.DoesNotContain(pick, new[] { ArenaMode.Random, ArenaMode.Classic });
        var sent = Network.Sent.Last(s => s.code == Net.Code).content;
        EndArena(arena);

        // The host's message as a client gets it; a message from anyone else is dropped.
        Network.SetMaster(2);
        Network.Deliver(Net.Code, sent, 2);
        Network.Deliver(Net.Code, new object[] { "mode", new object[] { (int)(pick + 1) } }, 1);
        arena = NewArena();
        Engine.Frame();
        Assert.Equal(pick, Modes.Current);
        EndArena(arena);
        Assert.Equal(ArenaMode.Off, Modes.Current);
    }

    [Fact]
    public void ModesPlaceTheirOwnItemsAndMidDropsOrKeepTheGamesOwn()
    {
        var (gun, bat, cart, orb) = (NewItem("Gun", Item.ItemType.Gun), NewItem("Bat", Item.ItemType.Melee), NewItem("Cart", Item.ItemType.Cart), NewItem("Orb", 0));
        stats.itemDictionary["bat"] = bat;
        stats.itemDictionary["battery"] = NewItem("Battery", 0);
        foreach (var (mode, guns, item, count) in new[] { (ArenaMode.Shootout, true, gun, 4), (ArenaMode.BatterUp, true, bat, 4),
            (ArenaMode.Sumo, true, cart, 1), (ArenaMode.HotPotato, true, orb, 0), (ArenaMode.Classic, true, orb, 6), (ArenaMode.Shootout, false, orb, 6) })
        {
            Arenas.Mode.Value = mode;
            var arena = NewArena(orb);
            if (guns) Modes.ItemsGuns(arena).Add(gun);
            Modes.ItemsCarts(arena).Add(cart);
            Engine.Frame();
            Assert.Equal((count, count), (Spawned(item), Clones().Count()));
            arena.SpawnMidWeapons();
            Assert.Equal(count + (mode is ArenaMode.Shootout or ArenaMode.BatterUp or ArenaMode.Classic ? 1 : 0), Spawned(item));
            EndArena(arena);
        }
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
        Assert.Equal(anchor.rectTransform.localPosition.x + anchor.GetLabelSize().x + 24f, button.rectTransform.localPosition.x);
        button.Click();
        Menus.Find<REPOButton>(Menus.OpenPages.Last().transform, "Hot Potato").Click();
        Assert.Equal("Play Hot Potato?", Menus.PopupHeader);
        Menus.AnswerPopup(confirm: true);
        Engine.Frame();
        Assert.Same(arenaLevel, run.levelCurrent);
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen || PhotonNetwork.CurrentRoom.IsVisible);

        var arena = NewArena();
        Engine.Frame();
        Assert.Equal((ArenaMode.HotPotato, 45f), (Modes.Current, Modes.RingSeconds(arena)));
        Assert.Empty(items.purchasedItems);
        SemiFunc.SaveFileSave();
        SemiFunc.StatSetSaveLevel(5);
        Assert.Equal((0, 0), (stats.saveFileWrites, stats.saveLevel));

        run.ChangeLevel(false, false);
        Assert.Same(menu, run.levelCurrent);
        Assert.Equal([orb], items.purchasedItems);
        SemiFunc.SaveFileSave();
        Assert.Equal(1, stats.saveFileWrites);

        Engine.Frame();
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
}
