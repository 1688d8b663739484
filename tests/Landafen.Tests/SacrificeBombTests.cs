/*
 * Sacrifice Bomb: the prompt behind an enemy, latching on and the blast (solo and in a room),
 * the abort during the last words, and a malformed blast message.
 */
using System;
using System.Linq;
using HarmonyLib;
using Landafen.SacrificeBomb;
using UnityEngine;
using Xunit;

namespace Landafen.Tests;

[Collection("Plugin")]
public class SacrificeBombTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh class instance, so the player and enemy are rebuilt for every test
    /// and destroyed again in Dispose.
    /// </summary>
    readonly GameObject player, enemyObject;
    readonly PlayerAvatar avatar;
    readonly Enemy enemy;
    readonly EnemyHealth enemyHealth;
    /// <summary>
    /// The controller belongs to the plugin the fixture started and lives across tests; First
    /// throws if no SacrificeController exists in the scene.
    /// </summary>
    readonly SacrificeController controller = UnityEngine.Object.FindObjectsByType<SacrificeController>(FindObjectsSortMode.None).First();

    public SacrificeBombTests()
    {
        player = new GameObject("Player");
        // The player starts 2 m behind the enemy, which faces +z from the origin, so the default
        // setup is the case that shows the prompt.
        player.transform.position = new Vector3(0, 0, -2);
        var playerController = player.AddComponent<PlayerController>();
        playerController.rb = player.AddComponent<Rigidbody>();
        avatar = playerController.playerAvatarScript = player.AddComponent<PlayerAvatar>();
        avatar.playerHealth = player.AddComponent<PlayerHealth>();

        // Faces +z; its body is a 1 x 2 x 1 box, its centre 1 m up.
        enemyObject = new GameObject("Enemy");
        enemyHealth = enemyObject.AddComponent<EnemyHealth>();
        // With 1000 health, the blast's 400 leaves 600, which the blast tests check.
        enemyHealth.health = 1000;
        var body = new GameObject("Body");
        body.transform.SetParent(enemyObject.transform);
        body.AddComponent<EnemyRigidbody>();
        body.AddComponent<BoxCollider>().size = new Vector3(1, 2, 1);
        enemy = enemyObject.AddComponent<Enemy>();
        enemy.CenterTransform = new GameObject("Center").transform;
        enemy.CenterTransform.SetParent(enemyObject.transform);
        // The blast is expected at Vector3.up, which is this centre's world position.
        enemy.CenterTransform.localPosition = Vector3.up;

        // The prompt needs a level, so every test starts in one and Dispose leaves it again.
        StandIn.Run.InLevel = true;
    }

    public void Dispose()
    {
        // Releasing E keeps a press from Latch from carrying into the next test.
        StandIn.Engine.Release(KeyCode.E);
        UnityEngine.Object.Destroy(player);
        UnityEngine.Object.Destroy(enemyObject);
        StandIn.Run.InLevel = false;
        StandIn.Network.GoOffline();
        // Two frames let the queued Destroy calls take effect before the next test builds its own
        // objects.
        StandIn.Engine.RunFrames(2);
    }

    /// <summary>
    /// Reads a private field of the shared controller by name, so the tests can see its target and
    /// latch state.
    /// </summary>
    T Field<T>(string name) => (T)AccessTools.Field(typeof(SacrificeController), name).GetValue(controller);
    /// <summary>
    /// The spawned list keeps growing over the whole run, so tests record its count first and
    /// compare against that.
    /// </summary>
    static ParticleScriptExplosion Blast => SacrificeNetwork.GetExplosion();

    // The search runs every 0.1 s; a physics step comes within two frames of latching on.
    void Latch()
    {
        StandIn.Engine.RunSeconds(0.15f);
        // E is pressed only after a search has set the target, since latching acts on the current
        // target.
        StandIn.Engine.Press(KeyCode.E);
        StandIn.Engine.RunFrames(3);
        Assert.Equal(enemy, Field<Enemy>("latchedTo"));
    }

    [Fact]
    public void PromptShowsBehindALivingEnemy()
    {
        // 0.15 s is longer than the 0.1 s search interval, so at least one search has run.
        StandIn.Engine.RunSeconds(0.15f);

        Assert.Equal(enemy, Field<Enemy>("target"));
        var labels = StandIn.Engine.Labels.Where(l => l.text == "[E] SACRIFICE YOURSELF").ToList();
        // The prompt is drawn twice: a black shadow first, then the orange text.
        Assert.Equal(2, labels.Count);
        Assert.Equal(Color.black, labels[0].color);
        Assert.Equal(new Color(1f, 0.35f, 0.2f), labels[1].color);
        // The shadow's rect is 2 px lower than the text's, for example text at y = 100 and shadow
        // at y = 102.
        Assert.Equal(labels[1].rect.y + 2, labels[0].rect.y);
    }

    [Theory]
    [InlineData("front")]
    [InlineData("side")]
    [InlineData("far")]
    [InlineData("dead")]
    [InlineData("inactive")]
    [InlineData("not in a level")]
    [InlineData("off")]
    public void NoPromptOtherwise(string why)
    {
        // Each case breaks exactly one condition: in front at z = +2, beside at x = 2, 4 m behind
        // instead of 2, killed by 1000 damage, component disabled, out of a level, or the feature
        // switched off.
        switch (why)
        {
            case "front": player.transform.position = new Vector3(0, 0, 2); break;
            case "side": player.transform.position = new Vector3(2, 0, -0.5f); break;
            case "far": player.transform.position = new Vector3(0, 0, -4); break;
            case "dead": enemyHealth.Hurt(1000, Vector3.up); break;
            case "inactive": enemy.enabled = false; break;
            case "not in a level": StandIn.Run.InLevel = false; break;
            case "off": Plugin.Enabled.Value = false; break;
        }
        // Enabled is restored in finally because the plugin and its settings are shared by every
        // test.
        try
        {
            StandIn.Engine.RunFrames(10);
            Assert.Null(Field<Enemy>("target"));
            Assert.DoesNotContain(StandIn.Engine.Labels, l => l.text == "[E] SACRIFICE YOURSELF");
        }
        finally { Plugin.Enabled.Value = true; }
    }

    [Fact]
    public void InteractLatchesOnAndBlowsUpSolo()
    {
        int blasts = Blast.spawned.Count;
        Latch();

        // Held behind the box's back face: 0.5 deep, plus the player's 0.3 and the 0.05 gap.
        Assert.True((player.transform.position - new Vector3(0, 0.4f, -0.85f)).magnitude < 0.001f);
        // While latched, 50 damage is ignored and health stays at 100. One last line, taken from
        // the '|'-separated FinalLines setting, has been sent to chat.
        avatar.playerHealth.Hurt(50, false);
        Assert.Equal(100, avatar.playerHealth.health);
        Assert.Single(avatar.chatSent);
        Assert.Contains(avatar.chatSent[0], Plugin.FinalLines.Value.Split('|'));

        StandIn.Engine.RunSeconds(2f);
        // After 2 s there is still no blast; the checks below show it arrives within the next
        // second.
        Assert.Equal(blasts, Blast.spawned.Count);

        StandIn.Engine.RunSeconds(1f);
        // The blast spawns at the enemy's centre. Its third value is 0 here and 75 in the room
        // test with HurtTeammates on, and its fourth is the 400 that takes the enemy from 1000 to
        // 600.
        Assert.Equal((Vector3.up, 1.5f, 0, 400), Blast.spawned.Last());
        Assert.Equal(blasts + 1, Blast.spawned.Count);
        Assert.Equal(600, enemyHealth.health);
        Assert.Equal(0, avatar.playerHealth.health);
        // deadSet is private, so reflection confirms that the player really died.
        Assert.True((bool)AccessTools.Field(typeof(PlayerAvatar), "deadSet").GetValue(avatar));
    }

    [Fact]
    public void InARoomTheBlastGoesOutAsEvent174()
    {
        // The local player is actor 1 and the master is also actor 1, so this client acts as the
        // host.
        StandIn.Network.JoinRoom(1, "Me", 1, (2, "Other"));
        StandIn.Network.ClearSent();
        // The enemy's view id is what event 174 carries, so receivers can find the enemy.
        enemyObject.AddComponent<Photon.Pun.PhotonView>().ViewID = 7001;
        Plugin.HurtTeammates.Value = true;
        int blasts = Blast.spawned.Count;
        try
        {
            Latch();
            StandIn.Engine.RunSeconds(3f);
        }
        finally { Plugin.HurtTeammates.Value = false; }

        // Exactly one event 174 goes to All, the sender included, yet the blast count rises by one
        // and not two.
        var sent = Assert.Single(StandIn.Network.Sent, s => s.code == 174);
        Assert.Equal(Photon.Realtime.ReceiverGroup.All, sent.options.Receivers);
        Assert.Equal(new object[] { Vector3.up, 7001 }, (object[])sent.content);
        Assert.Equal(blasts + 1, Blast.spawned.Count);
        Assert.Equal((Vector3.up, 1.5f, 75, 400), Blast.spawned.Last());
        Assert.Equal(600, enemyHealth.health);
        Assert.Equal(0, avatar.playerHealth.health);
    }

    [Fact]
    public void AnotherPlayersBlastHurtsTheEnemyOnlyOnTheHost()
    {
        enemyObject.AddComponent<Photon.Pun.PhotonView>().ViewID = 7002;
        // The master here is actor 2, so the local player is not the host when the first message
        // arrives.
        StandIn.Network.JoinRoom(1, "Me", 2, (2, "Host"));
        StandIn.Network.Deliver(174, new object[] { Vector3.one, 7002 }, 2);
        StandIn.Engine.RunFrames(1);
        Assert.Equal((Vector3.one, 1.5f, 0, 400), Blast.spawned.Last());
        // A non-host shows the blast but leaves the enemy's health at 1000.
        Assert.Equal(1000, enemyHealth.health);

        // After becoming master, the same message takes 400 off the enemy.
        StandIn.Network.SetMaster(1);
        StandIn.Network.Deliver(174, new object[] { Vector3.one, 7002 }, 2);
        StandIn.Engine.RunFrames(1);
        Assert.Equal(600, enemyHealth.health);
    }

    [Theory]
    [InlineData("enemy dies")]
    [InlineData("enemy goes away")]
    [InlineData("player is disabled")]
    public void AbortLetsGoWithoutBlastOrDeath(string what)
    {
        int blasts = Blast.spawned.Count;
        Latch();
        // Each case ends the sacrifice during the last words, before the 3 s blast.
        switch (what)
        {
            case "enemy dies": enemyHealth.Hurt(1000, Vector3.up); break;
            case "enemy goes away": UnityEngine.Object.Destroy(enemyObject); break;
            case "player is disabled": AccessTools.Field(typeof(PlayerAvatar), "isDisabled").SetValue(avatar, true); break;
        }
        StandIn.Engine.RunFrames(2);

        Assert.Null(Field<Enemy>("latchedTo"));
        avatar.playerHealth.Hurt(10, false);
        // Once the player has let go, damage lands again: 100 - 10 = 90.
        Assert.Equal(90, avatar.playerHealth.health);
        StandIn.Engine.RunSeconds(3f);
        // Three seconds later there is still no blast, and the player's health is unchanged.
        Assert.Equal(blasts, Blast.spawned.Count);
        Assert.Equal(90, avatar.playerHealth.health);
    }

    [Fact]
    public void MalformedEvent174IsLoggedAndNothingExplodes()
    {
        int blasts = Blast.spawned.Count;
        // A payload holding one int instead of a position and a view id.
        StandIn.Network.Deliver(174, new object[] { 7 }, 2);
        StandIn.Engine.RunFrames(1);

        // The fixture's shared listener keeps every log line, so the error can be found after the
        // fact.
        Assert.True(PluginFixture.Log.Has("Bad sacrifice message: "));
        Assert.Equal(blasts, Blast.spawned.Count);
    }
}
