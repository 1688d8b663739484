/*
 * Open Lobby: player limits, late join on the host and the joiner, the lobby info box, the
 * session log with its markers, and the menu's key binder and option slider.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Landafen.OpenLobby;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;
using OL = Landafen.OpenLobby.Plugin;
using Object = UnityEngine.Object;

namespace Landafen.Tests;

[Collection("Plugin")]
public class OpenLobbyTests
{
    static AccessTools.FieldRef<T, F> Ref<T, F>(string name) where T : class => AccessTools.FieldRefAccess<T, F>(name);
    /// <summary>
    /// Returns a ref to the private lobby field, so the tests can both read it and assign a new
    /// lobby to it.
    /// </summary>
    static ref Steamworks.Data.Lobby Lobby => ref Ref<SteamLobbyManager, Steamworks.Data.Lobby>("currentLobby")(SteamLobbyManager.instance);
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> AnimDone = Ref<PlayerAvatar, bool>("levelAnimationCompleted");
    static Level NewLevel(string name) { var l = ScriptableObject.CreateInstance<Level>(); l.name = name; return l; }
    /// <summary>
    /// The three levels are plain named assets. Game assigns them as the run's lobby, lobby menu
    /// and shop levels, and the mod's level checks compare against those.
    /// </summary>
    static readonly Level Truck = NewLevel("Truck"), Shop = NewLevel("Shop"), Menu = NewLevel("Menu");

    // The game's managers, kept across loads, and a generated level; this client in a room with
    // Bob (2) and Ann (3, or 1 and host when this client isn't).
    sealed class Game : IDisposable
    {
        /// <summary>
        /// One object carries every manager component. It survives loads through DontDestroyOnLoad,
        /// and its PhotonView, ID 900, is the one the run's RPCs go through.
        /// </summary>
        public readonly GameObject Root = new("Game", typeof(PhotonView), typeof(RunManagerPUN), typeof(GameManager), typeof(RunManager),
            typeof(GameDirector), typeof(SteamLobbyManager), typeof(NetworkManager), typeof(AssetManager));
        public RunManager Run => RunManager.instance;
        public LevelGenerator Gen;

        public Game(Level at, bool host = true)
        {
            // As host, this client is actor 1 and Ann is actor 3. Otherwise this client is actor 3
            // and Ann is actor 1.
            Network.JoinRoom(host ? 1 : 3, "Me", 1, (host ? 3 : 1, "Ann"), (2, "Bob"));
            Object.DontDestroyOnLoad(Root);
            (Root.GetComponent<PhotonView>().ViewID, GameManager.instance.gameMode) = (900, 1);
            (Run.levelLobby, Run.levelLobbyMenu, Run.levelCurrent, Run.levelShop) = (Truck, Menu, at, new() { Shop });
            GameDirector.instance.currentState = GameDirector.gameState.Main;
            Generate();
        }

        /// <summary>
        /// Each call creates a fresh generated level and replaces Gen. Only the last one is
        /// destroyed in Dispose.
        /// </summary>
        public void Generate() => (Gen = new GameObject("Level").AddComponent<LevelGenerator>()).Generated = true;

        public PlayerAvatar Avatar(int actor)
        {
            var avatar = new GameObject("Avatar").AddComponent<PlayerAvatar>();
            // The owning actor of the PhotonView is what ties the avatar to a room player.
            Network.SetOwner(avatar.photonView = avatar.gameObject.AddComponent<PhotonView>(), actor);
            GameDirector.instance.PlayerList.Add(avatar);
            return avatar;
        }

        public void Dispose()
        {
            // DestroyImmediate removes the managers right away, so the next Game starts without
            // stale singletons.
            Object.DestroyImmediate(Root);
            if (Gen != null) Object.DestroyImmediate(Gen.gameObject);
            Network.GoOffline();
            Engine.Frame();
        }
    }

    /// <summary>
    /// The log is shared by every test in the collection. The line index is recorded when this test
    /// instance is created, so Count only sees lines logged during the test.
    /// </summary>
    readonly int from = PluginFixture.Log.Lines.Count;
    int Count(string text) { lock (PluginFixture.Log.Lines) return PluginFixture.Log.Lines.Skip(from).Count(l => l.Contains(text)); }

    [Fact]
    public void PlayerLimitsAreSetAndTheOwnedSteamLobbyRaisedOnce()
    {
        (OL.PrivateMaxPlayers.Value, OL.PublicMaxPlayers.Value) = (8, 12);
        Steam.SignIn(77);
        using (var g = new Game(Menu))
        {
            Assert.Equal(8, GameManager.instance.maxPlayers);
            GameManager.instance.maxPlayersPhoton = 10;
            SteamLobbyManager.instance.HostLobby(true);
            var lobby = Lobby;
            Assert.Equal(10, lobby.MaxMembers);
            g.Root.AddComponent<NetworkConnect>().OnConnectedToMaster();
            // A check runs about every second. Each pass resets the limit to 4. The first check
            // finds 10, the second raises 4 to 8, and the third leaves 4 alone, so the raise
            // happens once.
            foreach (int raised in new[] { 10, 8, 4 })
            {
                Engine.RunSeconds(1.1f);
                Assert.Equal(raised, lobby.MaxMembers);
                lobby.MaxMembers = 4;
            }
            // A lobby from CreateLobby(99, 3), whose first argument differs from the signed-in 77,
            // keeps its limit of 3.
            Lobby = Steam.CreateLobby(99, 3);
            Engine.RunSeconds(1.1f);
            Assert.Equal(3, Lobby.MaxMembers);
        }
        Assert.Equal(1, Count("set to 10 for a public lobby (before creating the Steam lobby)."));
        Assert.Equal(1, Count("set to 8 for a private lobby (before creating the game room)."));
        Assert.Equal(1, Count("Steam lobby limit is 10, as it should be."));
        Assert.Equal(1, Count("Steam lobby limit is 4 but should be 8. Trying to raise it"));
        (OL.PrivateMaxPlayers.Value, OL.PublicMaxPlayers.Value) = (20, 20);
        Steam.SignIn(0);
    }

    [Fact]
    public void TheHostOpensJoiningInTheTruckAndClosesItWhenTurnedOffOrLeaving()
    {
        using var g = new Game(Truck);
        var (room, steam) = (PhotonNetwork.CurrentRoom, SteamLobbyManager.instance);
        (room.IsOpen, room.IsVisible, steam.lobbyLocked) = (false, false, true);
        Engine.Frame();
        // In the truck the host opens the room and unlocks Steam joining, but keeps the room
        // hidden from matchmaking.
        Assert.Equal((true, false, false), (room.IsOpen, room.IsVisible, steam.lobbyLocked));
        OL.LateJoinInTruck.Value = false;
        Engine.Frame();
        OL.LateJoinInTruck.Value = true;
        Assert.Equal((false, true), (room.IsOpen, steam.lobbyLocked));
        // Turning the toggle back on only takes effect on the next frame. With random matchmaking
        // on, that frame also makes the room visible, which gives two "open" messages in total.
        Ref<GameManager, bool>("connectRandom")(GameManager.instance) = true;
        Engine.Frame();
        Assert.Equal((true, true), (room.IsOpen, room.IsVisible));
        Assert.Equal(2, Count("Joining is open: friends can join while you're in the truck."));
        Assert.Equal(1, Count("Joining is closed (late join in the truck was turned off)."));

        var (run, door, made) = (g.Root.GetComponent<PhotonView>(), new GameObject("Door").AddComponent<PhotonView>(), new GameObject("Made").AddComponent<PhotonView>());
        Object.DontDestroyOnLoad(made);
        (door.ViewID, made.ViewID, made.isRuntimeInstantiated) = (901, 902, true);
        // Buffered RPCs go to the run manager's view 900, a scene door 901 and a runtime-made
        // object 902 that survives loads. Changing level must keep only SyncRPC on 900 and GrabRPC
        // on 902.
        foreach (var (view, rpc) in new[] { (run, "UpdateLevelRPC"), (run, "AllPlayersDeadRPC"), (run, "SyncRPC"), (door, "OpenRPC"), (made, "GrabRPC") })
            view.RPC(rpc, RpcTarget.AllBuffered);
        g.Run.ChangeLevel(true, false);
        Assert.Equal(new[] { (900, "SyncRPC", 1), (902, "GrabRPC", 1) }, Network.Buffered);
        Assert.Equal((false, false), (room.IsOpen, room.IsVisible));
        Engine.Frame();
        // Unity's overloaded == is true for a destroyed object. The surviving runtime object is
        // cleared one frame after the level change.
        Assert.True(made == null);
        Assert.Equal(1, Count("Joining is closed (level change)."));
        Assert.Equal(1, Count("Cleared old level objects"));

        var closed = AccessTools.Field(typeof(PhotonNetwork), "persistentObjectsRoomClosed");
        // persistentObjectsRoomClosed is set after each level change and judged on the next pass.
        // In the first pass the room opens after generation. After a change where the flag stayed
        // false, the second pass keeps the room closed and logs the pause once.
        foreach (bool confirmed in new[] { false, true })
        {
            g.Generate();
            Engine.Frame();
            Assert.Equal(!confirmed, room.IsOpen);
            g.Run.ChangeLevel(true, false);
            closed.SetValue(null, confirmed);
            Engine.Frame();
        }
        Assert.Equal(1, Count("Late join paused for this level: the server didn't confirm"));
    }

    [Fact]
    public void LateJoinersArePlacedInTheTruckReloadTheShopOrStopWaiting()
    {
        using (var g = new Game(Truck))
        {
            // Both prefabs are also registered as resources under their object names, so spawning
            // Bob's parts can find them.
            foreach (var part in new[] { g.Gen.PlayerDeathHeadPrefab = new("Head", typeof(PlayerDeathHead)), g.Gen.PlayerTumblePrefab = new("Tumble", typeof(PlayerTumble)) })
                Engine.RegisterResource(part.name, part);
            new GameObject("Debug").AddComponent<SpawnPoint>().debug = true;
            // The debug spawn point must be skipped. Bob lands on the regular one at (1, 2, 3),
            // and his death head is parked at y −500.
            new GameObject("Spawn").AddComponent<SpawnPoint>().transform.position = new Vector3(1, 2, 3);
            var bob = g.Avatar(2);
            Engine.RunSeconds(1.6f);
            var head = Ref<PlayerAvatar, PlayerDeathHead>("playerDeathHead")(bob);
            Assert.Equal((new Vector3(1, 2, 3), bob, new Vector3(0, -500, 0)), (bob.transform.position, head.playerAvatar, head.transform.position));
            Assert.Equal(1, Count("Bob joined mid-run and was placed in the truck."));
        }
        using (var g = new Game(Shop))
        {
            // Two players join in the shop, but the reload is logged only once and the run stays
            // on the Shop level.
            g.Avatar(2);
            g.Avatar(3);
            Engine.RunSeconds(1.1f);
            Assert.Equal(1, Count("joined in the shop. Reloading the shop for everyone"));
            Assert.Same(Shop, g.Run.levelCurrent);
        }
        using (var g = new Game(Truck, host: false))
        {
            GameDirector.instance.currentState = GameDirector.gameState.Start;
            g.Root.AddComponent<LoadingUI>();
            // On a joining client, the local avatar is already done with its level animation. Only
            // the host's avatar is marked, somewhere between 2.9 s and 3.1 s after the start.
            AnimDone(g.Root.AddComponent<PlayerController>().playerAvatarScript = g.Avatar(3)) = true;
            var host = g.Avatar(1);
            Engine.RunSeconds(2.9f);
            Assert.False(AnimDone(host));
            Engine.RunSeconds(0.2f);
            Assert.True(AnimDone(host));
            Assert.Equal(1, Count("Joined mid-run: marked 1 player(s) as already in the truck"));
        }
    }

    /// <summary>
    /// Inactive children are included, so the panel can still be found once hidden.
    /// </summary>
    static Transform Hud(string name) => GameObject.Find("Landafen Open Lobby HUD").GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    [Fact]
    public void LobbyInfoShowsInTheLobbyMenuInTheChosenCorner()
    {
        using var g = new Game(Menu);
        Lobby = Steam.CreateLobby(99, 4);
        OL.LobbyInfoCorner.Value = InfoCorner.BottomRight;
        Engine.RunSeconds(1.1f);
        // The corner changes with no frame run, so the panel still shows the earlier BottomRight
        // layout: pivot (1, 0), 24 in from the right and bottom edges.
        OL.LobbyInfoCorner.Value = InfoCorner.TopLeft;
        var panel = (RectTransform)Hud("Lobby Info");
        string text = Hud("Lobby Info Text").GetComponent<TextMeshProUGUI>().text;
        Assert.Contains("Players: <b>3 / 6</b>", text);
        // A Steam limit of 4 means the fifth player can't join.
        Assert.Contains("Steam lobby limit: <b>4</b>. Player 5 can't join!", text);
        Assert.Contains("Joining: <b>OPEN</b> (lobby menu)", text);
        Assert.Equal((new Vector2(1, 0), new Vector2(-24, 24)), (panel.pivot, panel.anchoredPosition));
        // The info box only shows in the lobby menu, and moving to the shop hides it on the next
        // frame.
        g.Run.levelCurrent = Shop;
        Engine.Frame();
        Assert.False(panel.gameObject.activeSelf);
    }

    static string Read()
    {
        // FileShare.ReadWrite lets the test read while the session log still holds the file open
        // for writing.
        using var reader = new StreamReader(new FileStream(Path.Combine(SessionLog.Folder, SessionLog.FileName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    [Fact]
    public void TheSessionLogKeepsItsPartsAndTheNewestFilesAndCarriesMarkers()
    {
        Engine.Quit();
        Assert.EndsWith(" Game closed.", Read().TrimEnd());
        string old = Path.Combine(SessionLog.Folder, "session_old.log");
        File.WriteAllText(old, "");
        File.SetLastWriteTimeUtc(old, new DateTime(2000, 1, 1));
        int files = Directory.GetFiles(SessionLog.Folder).Length;
        // Each pass first checks the file count and then applies the next setting. Keep 0 deletes
        // nothing, since the count is unchanged at the next pass. Keep 2 cuts the folder down to
        // two files, and the old file is among those removed.
        foreach (int keep in new[] { 0, 2, 10 })
        {
            Assert.Equal(keep == 10 ? 2 : files, Directory.GetFiles(SessionLog.Folder).Length);
            OL.KeepSessionLogs.Value = keep;
            if (keep < 10) SessionLog.Start();
        }
        Assert.False(File.Exists(old));

        Engine.Frame();
        using (new Game(Truck)) Engine.Frame();
        var other = BepInEx.Logging.Logger.CreateLogSource("Other");
        other.LogWarning("late");
        other.LogWarning("late");
        // Debug output is left out. The repeated warning collapses into one line plus a note that
        // it repeated once more.
        other.Log(BepInEx.Logging.LogLevel.Debug, "noise");
        SessionLog.FlushNow();
        string text = Read();
        Assert.Contains(" session log, kept by Open Lobby 1.3.0\n", text);
        Assert.Contains("] Landafen 1.3.0 loaded", text.Split("---------- Startup (before Open Lobby loaded, copied from LogOutput.log")[1].Split("---------- End of startup")[0]);
        Assert.Contains("=== Joined a game as the host (server region eu, game is in the truck). Players: Me (host) (you), Bob, Ann ===", text);
        Assert.Contains("=== Level ready: Truck (truck, you're the host). 3 player(s): Me (host) (you), Bob, Ann, ping 0 ms", text);
        Assert.Contains("=== Left the game ===", text);
        Assert.Matches(@"\d\d:\d\d:\d\d\.\d{3} \[Warning:Other\] late\n.*\(the line above repeated 1 more time\)", text);
        Assert.DoesNotContain("noise", text);
        Assert.Contains(PluginFixture.Log.Lines, l => l.Contains("Mods loaded ("));
        Assert.Equal(1, Count("Session log: BepInEx\\Landafen\\logs\\" + SessionLog.FileName + " (keeps the last 2)."));

        Network.JoinRoom(1, "Me", 1, (2, "Bob"));
        Network.ClearSent();
        // F10 is pressed once while text input is active and once without it. Only the second
        // press makes one marker and sends one event.
        foreach (bool typing in new[] { true, false })
        {
            SemiFunc.textInputActive = typing;
            Engine.Press(KeyCode.F10);
            Engine.Frame();
            Engine.Release(KeyCode.F10);
        }
        Assert.Equal(1, Count("you pressed F10 here. Level: ? ##########"));
        var sent = Assert.Single(Network.Sent);
        // Event 192 goes only to the others. Its first payload element, "OpenLobby", is what
        // receivers match on.
        Assert.Equal((192, "OpenLobby", ReceiverGroup.Others), ((int)sent.code, ((object[])sent.content)[0], sent.options.Receivers));
        Assert.StartsWith("Marked in your log (#", Hud("Marker Note").GetComponent<TextMeshProUGUI>().text);

        Network.Deliver(192, new object[] { "OpenLobby", 7 }, 2);
        // Only the marker tagged "OpenLobby" is logged, so "#8" from the "Other" tag must never
        // appear.
        Network.Deliver(192, new object[] { "Other", 8 }, 2);
        Engine.Frame();
        Network.GoOffline();
        Assert.Equal(1, Count("MARKER from Bob (their #7): they pressed the marker key here"));
        Assert.Equal(0, Count("#8"));
    }

    [Fact]
    public void TheMarkerKeyBinderAndTheCornerSlider()
    {
        var menu = Menus.OpenEscapeMenu();
        Menus.Find<REPOButton>(menu, "Landafen").Click();
        var sidebar = Menus.OpenPages.First(p => p.headerText == "Landafen");
        Menus.Find<REPOButton>(sidebar.transform, "Open Lobby").Click();
        var page = Menus.OpenPages.Last().transform;
        var key = Menus.Find<REPOButton>(page, "Marker Key: [F10]");
        void Press(KeyCode k) { Engine.Press(k); Engine.Frame(); Engine.Release(k); }

        // After the click, two frames pass before any key is pressed. Mouse0 is not taken as a
        // binding, and F7 is.
        key.Click();
        Assert.Contains("press a key", key.labelTMP.text);
        Engine.RunFrames(2);
        Press(KeyCode.Mouse0);
        Press(KeyCode.F7);
        // The passes alternate between Escape and a wait of just over 10 s. Each ends the capture
        // without a new key, so F7 and its coloured label remain.
        foreach (var escape in new[] { true, false, true })
        {
            Assert.Equal((KeyCode.F7, "Marker Key: <color=#FFB43C>[F7]</color>"), (OL.LogMarkerKey.Value, key.labelTMP.text));
            key.Click();
            Engine.RunFrames(2);
            if (escape) Press(KeyCode.Escape);
            else Engine.RunSeconds(10.1f);
        }

        var corner = Menus.Find<REPOSlider>(page, "Corner");
        // The slider's options follow the InfoCorner order, and picking one writes the config
        // value straight away.
        Assert.Equal(new[] { "TopLeft", "TopRight", "BottomLeft", "BottomRight" }, corner.options);
        corner.SetOption("BottomLeft");
        Assert.Equal(InfoCorner.BottomLeft, OL.LobbyInfoCorner.Value);
        (OL.LogMarkerKey.Value, OL.LobbyInfoCorner.Value) = (KeyCode.F10, InfoCorner.TopLeft);
        sidebar.ClosePage(true);
        Object.Destroy(menu.gameObject);
    }
}
