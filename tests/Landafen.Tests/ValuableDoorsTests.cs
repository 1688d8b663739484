/*
 * Valuable Doors: a door torn off its hinge becomes a valuable.
 */
using HarmonyLib;
using Landafen.ValuableDoors;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Landafen.Tests;

[Collection("Plugin")]
public class ValuableDoorsTests
{
    /// <summary>
    /// Private fields are written and read by reference, without a real game door.
    /// </summary>
    static readonly AccessTools.FieldRef<PhysGrabHinge, PhotonView> Photon = AccessTools.FieldRefAccess<PhysGrabHinge, PhotonView>("photon");
    static readonly AccessTools.FieldRef<ValuableObject, int> Value = AccessTools.FieldRefAccess<ValuableObject, int>("dollarValueOverride");
    static readonly AccessTools.FieldRef<ValuableObject, PhysAttribute> Preset = AccessTools.FieldRefAccess<ValuableObject, PhysAttribute>("physAttributePreset");

    // A door with a rigidbody of 25 kg, grabbable, whose hinge sits on a child object.
    static GameObject Door(bool view = true, bool body = true, bool grab = true)
    {
        var door = new GameObject("Door");
        if (body) door.AddComponent<Rigidbody>().mass = 25f;
        if (grab) door.AddComponent<PhysGrabObject>();
        var hinge = new GameObject("Hinge").AddComponent<PhysGrabHinge>();
        hinge.transform.SetParent(door.transform);
        // Only doors built with a view get a hinge whose photon field points at the door's view.
        if (view) Photon(hinge) = door.AddComponent<PhotonView>();
        return door;
    }

    static PhysGrabHinge Break(GameObject door)
    {
        var hinge = door.GetComponentInChildren<PhysGrabHinge>();
        // Calling the RPC directly acts as the hinge breaking.
        hinge.HingeBreakRPC();
        return hinge;
    }

    static void Clean(params GameObject[] doors)
    {
        foreach (var d in doors) Object.Destroy(d);
        StandIn.Run.InLevel = false;
        StandIn.Engine.Frame();
    }

    [Fact]
    public void ABrokenDoorBecomesAValuable()
    {
        StandIn.Run.InLevel = true;
        var door = Door();
        var hinge = Break(door);
        var valuable = door.GetComponent<ValuableObject>();
        // The configured bounds are 100–400; the reversed-bounds test sets them back to these
        // values.
        Assert.InRange(Value(valuable), 100, 400);
        // The valuable's physics preset takes its mass from the door's 25 kg rigidbody.
        Assert.Equal(25f, Preset(valuable).mass);
        Assert.NotNull(door.GetComponent<RoomVolumeCheck>());
        // The valuable goes on the door that owns the view, not on the hinge's own object.
        Assert.Null(hinge.GetComponent<ValuableObject>());
        Clean(door);
    }

    [Fact]
    public void WithoutAViewTheHingesObjectIsUsedAndReversedBoundsStillHold()
    {
        StandIn.Run.InLevel = true;
        Plugin.MinValue.Value = 301;
        // Minimum 301 above maximum 300; the value still comes out at 300 or 301.
        Plugin.MaxValue.Value = 300;
        var hinge = Break(Door(view: false));
        hinge.gameObject.AddComponent<Rigidbody>();
        hinge.gameObject.AddComponent<PhysGrabObject>();
        // The hinge is broken a second time once its own object has a Rigidbody and a
        // PhysGrabObject.
        hinge.HingeBreakRPC();
        Assert.InRange(Value(hinge.GetComponent<ValuableObject>()), 300, 301);
        // Without a view, the value lands on the hinge's object and not on its parent door.
        Assert.Null(hinge.transform.parent.GetComponent<ValuableObject>());
        // The bounds are restored because the settings are shared with the other tests.
        Plugin.MinValue.Value = 100;
        Plugin.MaxValue.Value = 400;
        Clean(hinge.transform.parent.gameObject);
    }

    [Fact]
    public void LeavesValuablesBodilessOrLooseDoorsAndWhenOffOrOutsideALevel()
    {
        StandIn.Run.InLevel = true;
        var valuable = Door();
        valuable.AddComponent<ValuableObject>();
        Break(valuable);
        // A door that is already a valuable keeps an override of 0 and gets no RoomVolumeCheck.
        Assert.Equal(0, Value(valuable.GetComponent<ValuableObject>()));
        Assert.Null(valuable.GetComponent<RoomVolumeCheck>());

        var bodiless = Door(body: false);
        var loose = Door(grab: false);
        Break(bodiless);
        Break(loose);
        Plugin.Enabled.Value = false;
        var off = Door();
        Break(off);
        // Enabled is switched off only for the one break.
        Plugin.Enabled.Value = true;
        StandIn.Run.InLevel = false;
        var outside = Door();
        Break(outside);
        foreach (var d in new[] { bodiless, loose, off, outside })
            Assert.Null(d.GetComponent<ValuableObject>());
        Clean(valuable, bodiless, loose, off, outside);
    }
}
