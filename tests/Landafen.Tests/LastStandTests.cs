/*
 * Last Stand: the only living player is buffed, says a voice line, is announced to the others,
 * shrugs off knockdowns and slows, and gets a banner; old mojibake in the voice lines is repaired
 * at the start.
 */
using System;
using HarmonyLib;
using Landafen.LastStand;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Xunit;
using static StandIn.Engine;

namespace Landafen.Tests;

[Collection("Plugin")]
public class LastStandTests : IDisposable
{
    /// <summary>
    /// Hosts the GameDirector and LevelGenerator for this test. xUnit builds a new class instance
    /// for every test, so each test gets a fresh level object.
    /// </summary>
    readonly GameObject level = new("Level");
    readonly GameDirector director;
    readonly PlayerController controller;
    /// <summary>
    /// The view IDs matter. 1001 is what this client puts in its own announce. Incoming announces
    /// name 2001 to mean Bob, and 9999 matches no avatar.
    /// </summary>
    readonly PlayerAvatar me = Avatar("Me", 1001), mate = Avatar("Bob", 2001);
    /// <summary>
    /// Read once at construction. Dispose uses it to restore the voice lines after tests that
    /// overwrite them, and the mojibake test checks the value the plugin left at startup.
    /// </summary>
    readonly string lines = Plugin.VoiceLines.Value;

    public LastStandTests()
    {
        Frame();
        // These set up every condition the mod waits for: a director in the Main state, a
        // generated level and the in-level flag. The gating test turns some of them off one at a
        // time.
        director = GameDirector.instance = level.AddComponent<GameDirector>();
        director.currentState = GameDirector.gameState.Main;
        director.PlayerList.AddRange(new[] { me, mate });
        LevelGenerator.Instance = level.AddComponent<LevelGenerator>();
        LevelGenerator.Instance.Generated = true;
        StandIn.Run.InLevel = true;
        // The controller's avatar is "me", which makes "me" the local player whose buffs and
        // immunity the tests assert.
        controller = PlayerController.instance = new GameObject("Controller").AddComponent<PlayerController>();
        controller.playerAvatarScript = me;
    }

    /// <summary>
    /// Puts the shared singletons, network state and config back to defaults so later tests in the
    /// "Plugin" collection start clean.
    /// </summary>
    public void Dispose()
    {
        GameDirector.instance = null;
        LevelGenerator.Instance = null;
        PlayerController.instance = null;
        StandIn.Run.InLevel = false;
        // UnityEngine.Object.Destroy only takes effect at the end of a frame, which is why Dispose
        // finishes with Frame().
        foreach (var o in new Component[] { me, mate, controller, director }) UnityEngine.Object.Destroy(o.gameObject);
        StandIn.Network.GoOffline();
        // A chained assignment that sets all four toggles back to true, whatever a test switched
        // off.
        Plugin.Enabled.Value = Plugin.PlayVoiceLine.Value = Plugin.ShowBanner.Value = Plugin.ImmobilizeImmunity.Value = true;
        Plugin.VoiceLines.Value = lines;
        Frame();
    }

    /// <summary>
    /// Builds the smallest avatar the mod works with: a grabber, a PhotonView carrying the given
    /// ID, and a PlayerTumble linked back to the avatar in both directions. The name and the
    /// spawned flag are set by field name through Set.
    /// </summary>
    static PlayerAvatar Avatar(string name, int viewId)
    {
        var go = new GameObject(name);
        var a = go.AddComponent<PlayerAvatar>();
        a.physGrabber = go.AddComponent<PhysGrabber>();
        a.photonView = go.AddComponent<PhotonView>();
        a.photonView.ViewID = viewId;
        var tumble = go.AddComponent<PlayerTumble>();
        Set(tumble, "playerAvatar", a);
        Set(a, "tumble", tumble);
        Set(a, "playerName", name);
        Set(a, "spawned", true);
        return a;
    }

    /// <summary>
    /// AccessTools.Field finds the field by name on the runtime type. A misspelled name gives null,
    /// so the SetValue call then throws a NullReferenceException.
    /// </summary>
    static void Set(object o, string field, object value) => AccessTools.Field(o.GetType(), field).SetValue(o, value);
    static bool Tumbling(PlayerAvatar a) => (bool)AccessTools.Field(typeof(PlayerTumble), "isTumbling").GetValue(a.GetComponent<PlayerTumble>());
    /// <summary>
    /// Only the deadSet flag is raised, so the mod has to see the death through that field.
    /// </summary>
    static void Dead(PlayerAvatar a) => Set(a, "deadSet", true);
    /// <summary>
    /// The base jump force is 17, which the first test sees again after the revive. The buff gives
    /// 25.5, that is 17 × 1.5, so any value above 17 means the buff is on.
    /// </summary>
    bool Buffed => controller.JumpForce > 17f;

    /// <summary>
    /// Returns null if the HUD or its "Last Standing" child is missing or the child is inactive.
    /// Tests can therefore assert that the banner is hidden with Assert.Null.
    /// </summary>
    static TextMeshProUGUI Banner()
    {
        var text = GameObject.Find("Landafen Last Stand HUD")?.transform.Find("Last Standing");
        return text != null && text.gameObject.activeSelf ? text.GetComponent<TextMeshProUGUI>() : null;
    }

    [Fact]
    public void LastAliveIsBuffedUntilATeammateIsAliveAgain()
    {
        var grabber = me.physGrabber;
        Dead(mate);
        // 1.8 s is past the settle delay, which the gating test places between 1.4 s and 1.8 s.
        RunSeconds(1.8f);
        Assert.Equal(25.5f, controller.JumpForce, 3);
        Assert.Equal(1, (int)AccessTools.Field(typeof(PlayerController), "JumpExtra").GetValue(controller));
        // The buffed grab range and throw strength are 6 and 1.5. After the revive they return to
        // 4 and 1.
        Assert.Equal((6f, 1.5f), (grabber.grabRange, grabber.throwStrength));
        Assert.Equal((1.5f, 2f), (controller.overrideSpeedMultiplier, grabber.grabStrengthOverride));
        controller.EnergyCurrent = 36f;
        Frame();
        // Stamina is checked one frame after each assignment. Going from 37 to 38 is a rise of 1,
        // and the result of 38.5 fits that rise being scaled by 1.5.
        Assert.Equal(37f, controller.EnergyCurrent, 3);
        controller.EnergyCurrent = 38f;
        Frame();
        Assert.Equal(38.5f, controller.EnergyCurrent, 3);

        // Reviving the teammate must undo every buff within one frame. This includes the stamina
        // scaling: 30 stays 30.
        mate.Revive(false);
        Frame();
        Assert.Equal(17f, controller.JumpForce);
        Assert.Equal(0, (int)AccessTools.Field(typeof(PlayerController), "JumpExtra").GetValue(controller));
        Assert.Equal((4f, 1f), (grabber.grabRange, grabber.throwStrength));
        controller.EnergyCurrent = 30f;
        Frame();
        Assert.Equal(30f, controller.EnergyCurrent);
    }

    [Fact]
    public void StartsOnlyWhenEnabledInTheMainStateAndAfterTheLevelSettles()
    {
        Dead(mate);
        Plugin.Enabled.Value = false;
        // Each gate is tested on its own for 2 s, longer than the settle delay, so a buff here
        // would mean that the gate was ignored.
        RunSeconds(2f);
        Assert.False(Buffed);
        Plugin.Enabled.Value = true;
        director.currentState = GameDirector.gameState.Load;
        RunSeconds(2f);
        Assert.False(Buffed);
        director.currentState = GameDirector.gameState.Main;
        // The delay counts from the moment every condition holds, not from the start of the test.
        // After 4 s of earlier gated time, 1.4 s in Main is still too early, but 1.8 s in total is
        // enough.
        RunSeconds(1.4f);
        Assert.False(Buffed);
        RunSeconds(0.4f);
        Assert.True(Buffed);
    }

    [Fact]
    public void StaminaScalingLeavesBigJumpsAloneAndStopsAtTheMaximum()
    {
        Dead(mate);
        RunSeconds(1.8f);
        controller.EnergyCurrent = 20f;
        Frame();
        // A drop from the maximum down to 20 is left alone.
        Assert.Equal(20f, controller.EnergyCurrent);
        controller.EnergyCurrent = 30f;
        Frame();
        // Going from 20 to 30 gives 35, which fits the 10-point rise being scaled by 1.5.
        Assert.Equal(35f, controller.EnergyCurrent, 3);
        controller.EnergyCurrent = 39f;
        Frame();
        // Going from 35 to 39 would give 41 with that scaling, so it is held at the 40 maximum.
        Assert.Equal(40f, controller.EnergyCurrent);
    }

    [Fact]
    public void TransitionSaysALineAndTellsTheOthers()
    {
        // Joins a room as actor 1 with Bob as actor 2. ClearSent drops the traffic from joining,
        // so only the transition's events are counted.
        StandIn.Network.JoinRoom(1, "Me", 1, (2, "Bob"));
        StandIn.Network.ClearSent();
        // The list is split on "|" and each piece is trimmed. The blank middle entry is dropped,
        // which leaves "a" and "b" as the only lines that can be said.
        Plugin.VoiceLines.Value = " a | |b ";
        Dead(mate);
        RunSeconds(1.8f);
        Assert.Contains(Assert.Single(me.chatSent), new[] { "a", "b" });
        var sent = Assert.Single(StandIn.Network.Sent, s => s.code == 173);
        // The announce sent with code 173 carries the local avatar's view ID 1001 and a float of
        // 0. It goes only to the other players.
        Assert.Equal(new object[] { 1001, 0f }, (object[])sent.content);
        Assert.Equal(ReceiverGroup.Others, sent.options.Receivers);
        Assert.True(PluginFixture.Log.Has("Last Stand active: you are the only one alive."));
    }

    [Fact]
    public void NoLineWhenEveryLineIsEmpty()
    {
        // Both pieces are empty after trimming. The buff still applies, but nothing is said in
        // chat.
        Plugin.VoiceLines.Value = " | ";
        Dead(mate);
        RunSeconds(1.8f);
        Assert.True(Buffed);
        Assert.Empty(me.chatSent);
    }

    [Fact]
    public void IncomingAnnounceMarksThatPlayerAndBadOnesAreIgnored()
    {
        // The local player is dead, so only incoming announces can mark anyone as last standing.
        Dead(me);
        // This uses a different event code, a view ID that no avatar has, and a payload that isn't
        // an object array. None of them may mark Bob, and at least one must be logged as a bad
        // message.
        StandIn.Network.Deliver(172, new object[] { 2001, 0f }, 2);
        StandIn.Network.Deliver(173, new object[] { 9999, 0f }, 2);
        StandIn.Network.Deliver(173, "junk", 2);
        Frame();
        Assert.True(PluginFixture.Log.Has("Bad Last Stand message: "));
        mate.GetComponent<PlayerTumble>().TumbleRequest(true, false);
        Assert.True(Tumbling(mate));
        // Ends the tumble so the later assertion starts from a player who is not tumbling.
        mate.GetComponent<PlayerTumble>().TumbleRequest(false, false);

        // A valid announce naming 2001 makes Bob immune on this client too, even though he is not
        // the local player.
        StandIn.Network.Deliver(173, new object[] { 2001, 0f }, 2);
        Frame();
        mate.GetComponent<PlayerTumble>().TumbleRequest(true, false);
        Assert.False(Tumbling(mate));
    }

    [Fact]
    public void LastStandingPlayerIgnoresKnockdownsAndSlowsUnlessSwitchedOff()
    {
        Dead(mate);
        RunSeconds(1.8f);
        var mine = me.GetComponent<PlayerTumble>();
        mine.TumbleRequest(true, false);
        mate.GetComponent<PlayerTumble>().TumbleRequest(true, false);
        Assert.False(Tumbling(me));
        Assert.True(Tumbling(mate));
        // A slow of 0.5 and an anti-gravity timer are blocked. The multiplier stays at the buff's
        // own 1.5 and the timer stays at 0.
        controller.OverrideSpeed(0.5f, 1f, 0f);
        controller.AntiGravity(2f);
        Assert.Equal((1.5f, 0f), (controller.overrideSpeedMultiplier, controller.antiGravityTimer));

        // With immunity off, the same calls go through unchanged. The 0.5 slow replaces the buff's
        // 1.5.
        Plugin.ImmobilizeImmunity.Value = false;
        mine.TumbleRequest(true, false);
        controller.OverrideSpeed(0.5f, 1f, 0f);
        controller.AntiGravity(2f);
        Assert.True(Tumbling(me));
        Assert.Equal((0.5f, 2f), (controller.overrideSpeedMultiplier, controller.antiGravityTimer));
    }

    [Fact]
    public void ImmunityLetsEndsAndOwnInputThroughAndBlocksTheRest()
    {
        Dead(mate);
        RunSeconds(1.8f);
        var t = me.GetComponent<PlayerTumble>();
        // TumbleSet is blocked when its second argument is false, and it passes when that argument
        // is true. Ending a tumble with false always passes.
        t.TumbleSet(true, false);
        Assert.False(Tumbling(me));
        t.TumbleSet(true, true);
        Assert.True(Tumbling(me));
        t.TumbleSet(false, false);
        Assert.False(Tumbling(me));
        t.tumbleOverride = true;
        // Clearing the override passes, but setting it is blocked, so the flag ends up false.
        t.TumbleOverride(false);
        t.TumbleOverride(true);
        Assert.False(t.tumbleOverride);
        t.TumbleForce(Vector3.up);
        t.TumbleTorque(Vector3.up);
        t.TumbleStunTime(1f);
        t.TumbleOverrideTime(1f);
        t.DisableCustomGravity(1f);
        Assert.Equal((Vector3.zero, Vector3.zero), (t.tumbleForce, t.tumbleTorque));
        Assert.Equal(0f, t.tumbleStunTimer + t.tumbleOverrideTimer + t.customGravityDisabledTimer);
        controller.MoveForce(Vector3.up);
        controller.InputDisable(1f);
        controller.OverrideSpeed(2f, 1f, 0f);
        // Move force and input disable are blocked. A speed override of 2, above the buff's 1.5,
        // is let through.
        Assert.Equal((Vector3.zero, 0f, 2f), (controller.moveForce, controller.inputDisableTimer, controller.overrideSpeedMultiplier));

        // A PlayerTumble with no linked avatar belongs to no one, so immunity must leave it alone.
        var ownerless = level.AddComponent<PlayerTumble>();
        ownerless.TumbleRequest(true, false);
        Assert.True((bool)AccessTools.Field(typeof(PlayerTumble), "isTumbling").GetValue(ownerless));
    }

    [Fact]
    public void BannerGrowsInHoldsShrinksToTheTopAndFades()
    {
        Dead(mate);
        TextMeshProUGUI text = null;
        // The assignment in the loop condition stops polling on the first frame the banner
        // appears. 150 frames gives it time to pass the settle delay.
        for (int i = 0; i < 150 && (text = Banner()) == null; i++) Frame();
        Assert.Equal("LAST STANDING", text.text);
        // The banner starts at 2.4× scale. After 0.5 s it has settled at 1× and y 120. Two seconds
        // later it has shrunk to 0.3× and moved up to y 505.
        Assert.Equal(2.4f, text.transform.localScale.x, 3);
        RunSeconds(0.5f);
        Assert.Equal((1f, 120f), (text.transform.localScale.x, text.rectTransform.anchoredPosition.y));
        RunSeconds(2f);
        Assert.Equal(0.3f, text.transform.localScale.x, 3);
        Assert.Equal(505f, text.rectTransform.anchoredPosition.y, 3);

        mate.Revive(false);
        RunSeconds(0.25f);
        // The fade has started after 0.25 s. By 0.45 s the banner is fully gone and deactivated.
        Assert.InRange(text.color.a, 0.01f, 0.4f);
        RunSeconds(0.2f);
        Assert.Null(Banner());
    }

    [Fact]
    public void BannerNamesAnotherPlayerAndStaysOffWhenSwitchedOff()
    {
        Dead(me);
        // The banner names another player in upper case. Once the name is set to empty, a fresh
        // announce falls back to "SOMEONE".
        StandIn.Network.Deliver(173, new object[] { 2001, 0f }, 2);
        Frame();
        Assert.Equal("BOB IS LAST STANDING", Banner().text);
        Set(mate, "playerName", "");
        StandIn.Network.Deliver(173, new object[] { 2001, 0f }, 2);
        Frame();
        Assert.Equal("SOMEONE IS LAST STANDING", Banner().text);

        // With the banner switched off, a fresh announce shows nothing. Banner() returns null here
        // because the text is inactive.
        Plugin.ShowBanner.Value = false;
        StandIn.Network.Deliver(173, new object[] { 2001, 0f }, 2);
        Frame();
        Assert.Null(Banner());
    }

    [Fact]
    public void OldMojibakeInVoiceLinesIsRepairedAtStart()
    {
        // The repaired text with its typographic apostrophe and em dash must be both the live
        // value and the text written to the config file. This shows the repair is saved, not only
        // applied in memory.
        Assert.Equal("I don’t know — run", lines);
        Assert.Contains("Voice Lines = I don’t know — run", PluginFixture.ConfigText());
    }
}
