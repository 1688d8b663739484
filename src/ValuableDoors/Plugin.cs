/*
 * Turns a door into a sellable valuable the moment its hinge breaks. A Harmony postfix on
 * PhysGrabHinge.HingeBreakRPC finds the door's object. If that object has a Rigidbody and a
 * PhysGrabObject but no ValuableObject yet, it adds one with a random dollar value, a physics
 * preset carrying the door's mass, and a RoomVolumeCheck if one is missing.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Landafen.ValuableDoors;

/// <summary>
/// Doors can be ripped off their hinges. Once ripped off, a door is worth money,
/// like a valuable found anywhere else in the level.
/// </summary>
internal static class Plugin
{
    public const string Guid = "ValuableDoors";
    public const string Name = "Valuable Doors";

    internal static ManualLogSource Log = null!;

    internal static ConfigEntry<bool>? Enabled;
    internal static ConfigEntry<int>? MinValue;
    internal static ConfigEntry<int>? MaxValue;

    internal static void Init(ModuleConfig Config, ManualLogSource Logger)
    {
        Log = Logger;
        Enabled = Config.Bind("General", "Enabled", true,
            "Doors ripped off their hinges are worth a little money. Everyone in the lobby should have this.");
        MinValue = Config.Bind("Value", "Min Value", 100,
            new ConfigDescription("Least a ripped-off door can be worth ($).", new AcceptableValueRange<int>(10, 5000)));
        MaxValue = Config.Bind("Value", "Max Value", 400,
            new ConfigDescription("Most a ripped-off door can be worth ($).", new AcceptableValueRange<int>(10, 5000)));
    }
}

/// <summary>
/// When a door's hinge breaks, the door gets a ValuableObject with a random value.
/// </summary>
[HarmonyPatch(typeof(PhysGrabHinge), "HingeBreakRPC")]
internal static class HingeBreakPatch
{
    /// <summary>
    /// Each of these three refs reads or writes a private field by name.
    /// </summary>
    private static readonly AccessTools.FieldRef<PhysGrabHinge, Photon.Pun.PhotonView> PhotonOf =
        AccessTools.FieldRefAccess<PhysGrabHinge, Photon.Pun.PhotonView>("photon");

    private static readonly AccessTools.FieldRef<ValuableObject, int> ValueOverride =
        AccessTools.FieldRefAccess<ValuableObject, int>("dollarValueOverride");

    private static readonly AccessTools.FieldRef<ValuableObject, PhysAttribute> PhysPreset =
        AccessTools.FieldRefAccess<ValuableObject, PhysAttribute>("physAttributePreset");

    /// <summary>
    /// Runs after every HingeBreakRPC call and bails out when the mod is disabled or
    /// SemiFunc.RunIsLevel is false.
    /// </summary>
    private static void Postfix(PhysGrabHinge __instance)
    {
        if (!Plugin.Enabled!.Value || !SemiFunc.RunIsLevel()) { return; }

        // Use the object the hinge's PhotonView sits on, if there is one.
        Photon.Pun.PhotonView? photon = PhotonOf(__instance);
        // Falls back to the hinge's own object when its PhotonView field is null.
        GameObject go = photon != null ? photon.gameObject : __instance.gameObject;
        // Already a valuable? Leave it alone.
        if (go.GetComponent<ValuableObject>() != null) { return; }

        var rb = go.GetComponent<Rigidbody>();
        // The new preset takes its mass from the Rigidbody, so objects without one are skipped.
        if (rb == null || go.GetComponent<PhysGrabObject>() == null) { return; }

        var valuable = go.AddComponent<ValuableObject>();
        // Each door gets its own preset instance holding its current Rigidbody mass.
        var preset = ScriptableObject.CreateInstance<PhysAttribute>();
        preset.mass = rb.mass;
        PhysPreset(valuable) = preset;

        int a = Plugin.MinValue!.Value, b = Plugin.MaxValue!.Value;
        // Min and Max are ordered before use, and the +1 makes the top inclusive. Example: Min 400
        // and Max 100 give a value from 100 to 400.
        ValueOverride(valuable) = UnityEngine.Random.Range(System.Math.Min(a, b), System.Math.Max(a, b) + 1);

        if (go.GetComponent<RoomVolumeCheck>() == null) { go.AddComponent<RoomVolumeCheck>(); }
    }
}
