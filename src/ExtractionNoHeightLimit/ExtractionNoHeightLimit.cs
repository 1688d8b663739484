/*
 * Makes extraction zones taller so items stacked above the usual height still sit inside them.
 * Init binds four settings and keeps the logger. After each ExtractionPoint.Start, the Harmony
 * postfix scans every RoomVolume flagged as extraction, marks each of its box colliders (children
 * included) with StretchedMarker and grows it upward. The growth is the configured maximum or,
 * when Stop At Ceiling is on, the distance to the first solid surface hit by an upward ray from
 * just above the box. Settings are read when each extraction point starts, so a change takes
 * effect on the next one.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Landafen.ExtractionNoHeightLimit
{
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

        /// <summary>
        /// The patches below read these static entries and Log without null checks, so Init has to
        /// run before the first ExtractionPoint.Start.
        /// </summary>
        internal static void Init(ModuleConfig Config, ManualLogSource Logger)
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Raise the extraction zone so stacked items still count. Applies from the next level. Only the host needs this mod.");

            StopAtCeiling = Config.Bind("General", "Stop At Ceiling", true,
                "On: the zone stretches up to the ceiling above the extraction point, so nothing on a floor above can count. " +
                "Off: the zone always grows by the full 'Max Extra Height'.");

            // The 1 to 200 range keeps the growth above zero, and the same value caps the length
            // of the ceiling ray.
            MaxExtraHeight = Config.Bind("General", "Max Extra Height", 30f,
                new ConfigDescription(
                    "The most the zone can grow upward, in meters. Also used when no ceiling is found.",
                    new AcceptableValueRange<float>(1f, 200f)));

            LogChanges = Config.Bind("Debug", "Log Changes", false,
                "Write how much each extraction zone was raised to the BepInEx log.");

            Log.LogInfo("Extraction No Height Limit 1.0.0 loaded.");
        }
    }

    // Runs after each extraction point starts and stretches every extraction room
    // volume upward. Child colliders are picked up too - the zone can be built out of
    // several boxes, and stretching only the parent would leave the rest of it short.
    [HarmonyPatch(typeof(ExtractionPoint), "Start")]
    internal static class ExtractionPointStartPatch
    {
        /// <summary>
        /// Every ExtractionPoint.Start scans the whole scene, not only its own room, so with
        /// several extraction points the same boxes are visited again; the marker makes every visit
        /// after the first do nothing.
        /// </summary>
        private static void Postfix()
        {
            if (!Plugin.Enabled.Value)
            {
                return;
            }

            foreach (RoomVolume room in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
            {
                // Unity's == treats destroyed objects as null, so rooms destroyed in the meantime
                // are skipped along with rooms that are not extraction zones.
                if (room == null || !room.Extraction)
                {
                    continue;
                }

                // Passing true includes inactive children, so boxes that are disabled at this
                // moment are stretched too.
                BoxCollider[] boxes = room.GetComponentsInChildren<BoxCollider>(true);
                foreach (BoxCollider box in boxes)
                {
                    if (box.GetComponent<StretchedMarker>() != null)
                    {
                        continue;
                    }

                    // Marked first so a later call never stretches the same box twice.
                    box.gameObject.AddComponent<StretchedMarker>();
                    StretchUp(box);
                }
            }
        }

        /// <summary>
        /// Grows the box upward only: size.y gains the extra height and the center rises by half of
        /// it, so the bottom face stays put. Example: with a vertical lossy scale of 2 and 10 m of
        /// extra height, localExtra is 5, size.y grows by 5 and center.y by 2.5, which makes the
        /// box 10 m taller in world space with its floor unchanged.
        /// </summary>
        private static void StretchUp(BoxCollider box)
        {
            float extra = Plugin.MaxExtraHeight.Value;

            if (Plugin.StopAtCeiling.Value)
            {
                Bounds bounds = box.bounds;
                // The single ray starts at the horizontal center of the world bounds, 5 cm above
                // the top face, so geometry lying exactly on the top face is not taken as the
                // ceiling.
                Vector3 from = new Vector3(bounds.center.x, bounds.max.y + 0.05f, bounds.center.z);
                float ceiling = DistanceToCeiling(from, extra);

                // A result of -1 means nothing solid was found within the maximum, so the full
                // maximum is kept. A hit is never farther than the maximum, so a ceiling can only
                // shrink the growth.
                if (ceiling >= 0f)
                {
                    extra = ceiling;
                }
            }

            // A ceiling hit almost directly above the box, for example 0.005 m, leaves the zone
            // unchanged.
            if (extra <= 0.01f)
            {
                return;
            }

            // box.size is in the box's own local space; only the vertical scale is
            // taken into account.
            float lossyScale = Mathf.Abs(box.transform.lossyScale.y);
            // Guards the division below against a vertical scale of zero.
            if (lossyScale < 0.0001f)
            {
                return;
            }

            float localExtra = extra / lossyScale;
            Vector3 size = box.size;
            Vector3 center = box.center;

            size.y += localExtra;
            center.y += localExtra / 2f;

            box.size = size;
            box.center = center;

            if (Plugin.LogChanges.Value)
            {
                Plugin.Log.LogInfo($"Raised extraction zone '{box.gameObject.name}' by {extra:0.0} m.");
            }
        }

        // Distance to the nearest solid geometry above the point, or -1 if none is hit.
        // Loose physics objects, grabbable items and players are ignored.
        private static float DistanceToCeiling(Vector3 from, float maxDistance)
        {
            // ~0 tests every layer, and trigger colliders are skipped, so other trigger volumes
            // never stop the growth. RaycastAll returns hits in no set order, which is why the
            // nearest hit is found by the loop below.
            RaycastHit[] hits = Physics.RaycastAll(from, Vector3.up, maxDistance, ~0, QueryTriggerInteraction.Ignore);

            float nearest = -1f;
            foreach (RaycastHit hit in hits)
            {
                // Dynamic rigidbodies are skipped, while kinematic and static colliders still
                // count as a ceiling.
                if (hit.collider.attachedRigidbody != null && !hit.collider.attachedRigidbody.isKinematic)
                {
                    continue;
                }

                if (hit.collider.GetComponentInParent<PhysGrabObject>() != null ||
                    hit.collider.GetComponentInParent<PlayerAvatar>() != null)
                {
                    continue;
                }

                // Keeps the smallest distance; nearest stays -1 when every hit is filtered out.
                if (nearest < 0f || hit.distance < nearest)
                {
                    nearest = hit.distance;
                }
            }

            return nearest;
        }
    }

    /// <summary>
    /// Empty component that only flags a box's GameObject as already stretched; it holds no data.
    /// </summary>
    public class StretchedMarker : MonoBehaviour
    {
    }
}
