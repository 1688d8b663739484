/*
 * Makes extraction zones taller so loot stacked above the floor still lies inside them. After
 * every ExtractionPoint.Start, the patch scans every room volume flagged as extraction and
 * stretches each of its box colliders upward once. It tags each one with StretchedMarker so later
 * starts skip it. The growth is either the full Max Extra Height or, with Stop At Ceiling, the
 * distance to the first solid, non-item surface above the box, found by an upward raycast.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace Landafen.ExtractionNoHeightLimit;

internal static class Plugin
{
    public const string Guid = "ExtractionNoHeightLimit";
    public const string Name = "Extraction No Height Limit";
    public const string Version = "1.0.0";

    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> StopAtCeiling;
    internal static ConfigEntry<float> MaxExtraHeight;
    internal static ConfigEntry<bool> LogChanges;

    internal static void Init(ModuleConfig Config, ManualLogSource Logger)
    {
        Log = Logger;
        Enabled = Config.Bind("General", "Enabled", true, "Raise the extraction zone so stacked items still count. Applies from the next level. Only the host needs this mod.");
        StopAtCeiling = Config.Bind("General", "Stop At Ceiling", true, "On: the zone stretches up to the ceiling above the extraction point, so nothing on a floor above can count. Off: the zone always grows by the full 'Max Extra Height'.");
        MaxExtraHeight = Config.Bind("General", "Max Extra Height", 30f, new ConfigDescription("The most the zone can grow upward, in meters. Also used when no ceiling is found.", new AcceptableValueRange<float>(1f, 200f)));
        LogChanges = Config.Bind("Debug", "Log Changes", false, "Write how much each extraction zone was raised to the BepInEx log.");

        Log.LogInfo("Extraction No Height Limit 1.0.0 loaded.");
    }
}

// Whenever an extraction point starts, raise every extraction room volume that isn't raised yet.
[HarmonyPatch(typeof(ExtractionPoint), "Start")]
internal static class ExtractionPointStartPatch
{
    private static void Postfix()
    {
        if (!Plugin.Enabled.Value) return;

        // Every extraction start rescans the whole scene, so volumes that appear later are picked
        // up by the next start.
        foreach (var roomVolume in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
        {
            if (roomVolume == null || !roomVolume.Extraction) continue;
            // Includes colliders on inactive children.
            foreach (var collider in roomVolume.GetComponentsInChildren<BoxCollider>(true))
            {
                if (collider.GetComponent<StretchedMarker>() != null) continue; // already done

                // Mark it even when there's no ceiling to stop at, so a later call
                // can't raise it a second time.
                collider.gameObject.AddComponent<StretchedMarker>();
                StretchUp(collider);
            }
        }
    }

    private static void StretchUp(BoxCollider box)
    {
        float height = Plugin.MaxExtraHeight.Value;

        if (Plugin.StopAtCeiling.Value)
        {
            // Start a little above the top so a ceiling that clips the plane still counts.
            var bounds = box.bounds;
            var from = new Vector3(bounds.center.x, bounds.max.y + 0.05f, bounds.center.z);
            // The cast is capped at Max Extra Height, and a miss returns -1, which leaves the full
            // height in place. Because the cast starts 0.05 m above the top, the grown zone ends
            // 0.05 m below the ceiling.
            float ceiling = DistanceToCeiling(from, Plugin.MaxExtraHeight.Value);
            if (ceiling >= 0f) height = ceiling;
        }

        // A ceiling right at the top gives almost no height and nothing changes, though the marker
        // is already set.
        if (height <= 0.01f) return;

        // Stretch only the Y axis (width and depth stay the same).
        // lossyScale.y is the box's scale in the world.
        float scaleY = Mathf.Abs(box.transform.lossyScale.y);
        // A near-zero scale would blow up the division below.
        if (scaleY < 0.0001f) return;

        // World height is turned into local size. For example, size.y 2, world scale 2 and height
        // 10 give 5 local units: size.y becomes 7 and the center rises 2.5. The bottom stays put
        // while the top rises 10 m.
        float extraSize = height / scaleY;
        var size = box.size;
        var center = box.center;
        size.y += extraSize;
        center.y += extraSize / 2f;
        box.size = size;
        box.center = center;

        if (Plugin.LogChanges.Value)
            Plugin.Log.LogInfo($"Raised extraction zone '{box.gameObject.name}' by {height:0.0} m.");
    }

    private static float DistanceToCeiling(Vector3 from, float maxDistance)
    {
        var hits = Physics.RaycastAll(
            from, Vector3.up, maxDistance, ~0,
            QueryTriggerInteraction.Ignore);

        // Keeps the shortest distance, since RaycastAll returns hits in no fixed order; -1 means
        // nothing solid was hit.
        float nearest = -1f;
        foreach (var hit in hits)
        {
            // Only things that hold up the ceiling count, never grabbable items.
            if (hit.collider.attachedRigidbody != null && !hit.collider.attachedRigidbody.isKinematic) continue;
            if (hit.collider.GetComponentInParent<PhysGrabObject>() != null) continue;
            if (hit.collider.GetComponentInParent<PlayerAvatar>() != null) continue;
            if (nearest < 0f || hit.distance < nearest) nearest = hit.distance;
        }
        return nearest;
    }
}

// Tags a box once it has been raised, so it can't be raised twice.
public class StretchedMarker : MonoBehaviour { }
