/*
 * Makes carts and vehicles shove, knock down and hurt enemies by binding the settings and patching
 * the Start of carts and vehicles. Plugin.Init has to run before either patch fires, because both
 * patches read its config entries. After a cart or vehicle starts, its patch adjusts the game's
 * own bumper hurt colliders through HurtColliderTweaks and attaches a RamDetector to the object.
 * Each collider is adjusted at most once, tracked by instance ID in a set shared by both kinds of
 * bumper.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Landafen.CartsCrushEnemies
{
    internal static class Plugin
    {
        public const string Guid = "CartsCrushEnemies";
        public const string Name = "Carts Crush Enemies";

        internal static ManualLogSource Log;

        // ---------------------------------------------------------------- General
        internal static ConfigEntry<bool>  Enabled;
        internal static ConfigEntry<bool>  AffectCarts;
        internal static ConfigEntry<bool>  AffectVehicles;

        // ---------------------------------------------------------------- Ramming
        internal static ConfigEntry<float> PushMinSpeed;
        internal static ConfigEntry<float> KnockdownSpeed;
        internal static ConfigEntry<float> KnockdownSeconds;
        internal static ConfigEntry<float> LaunchPerSpeed;
        internal static ConfigEntry<float> MaxLaunchSpeed;
        internal static ConfigEntry<float> KnockbackLift;
        internal static ConfigEntry<float> RamReach;
        internal static ConfigEntry<float> RamCooldown;
        internal static ConfigEntry<float> VehicleKnockbackMultiplier;

        // ---------------------------------------------------------------- Damage
        internal static ConfigEntry<int>   DamagePercent;
        internal static ConfigEntry<float> DamageMinSpeed;
        internal static ConfigEntry<float> DamageCooldown;

        // ---------------------------------------------------------------- Debug
        internal static ConfigEntry<bool>  LogHits;

        /// <summary>
        /// Binds every setting under its section, with a default and, for numbers, an accepted
        /// range. The vehicle bumper multiplier is read once, when each vehicle starts.
        /// </summary>
        internal static void Init(ModuleConfig Config, ManualLogSource Logger)
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Carts and vehicles push enemies away, knock them down and take a slice of their health. " +
                "Enemies only; players are never affected. Only the host needs this.");
            AffectCarts = Config.Bind("General", "Affect Carts", true,
                "Carts (all cart types) shove enemies.");
            AffectVehicles = Config.Bind("General", "Affect Vehicles", true,
                "Vehicles shove enemies too.");

            // With the defaults, the descriptions stack the thresholds: an enemy is pushed from
            // 0.3 m/s, and from 2 m/s it is also knocked down and can be hurt.
            PushMinSpeed = Config.Bind("Ramming", "Push Min Speed", 0.3f,
                new ConfigDescription(
                    "Slowest a cart can be moving into an enemy and still push it away (m/s).",
                    new AcceptableValueRange<float>(0.1f, 5f)));
            KnockdownSpeed = Config.Bind("Ramming", "Knockdown Speed", 2f,
                new ConfigDescription(
                    "At or above this speed (m/s) the enemy is also knocked down. " +
                    "Walking with a cart is about 2, sprinting about 4+.",
                    new AcceptableValueRange<float>(0.3f, 8f)));
            KnockdownSeconds = Config.Bind("Ramming", "Knockdown Seconds", 2.5f,
                new ConfigDescription(
                    "How long a knocked-down enemy stays down. 0 = never knock down.",
                    new AcceptableValueRange<float>(0f, 15f)));
            RamReach = Config.Bind("Ramming", "Ram Reach", 0.6f,
                new ConfigDescription(
                    "Extra distance (m) around the cart that counts as touching an enemy.",
                    new AcceptableValueRange<float>(0f, 3f)));
            RamCooldown = Config.Bind("Ramming", "Ram Cooldown", 0.4f,
                new ConfigDescription(
                    "Seconds before the same enemy can be shoved again.",
                    new AcceptableValueRange<float>(0.1f, 5f)));

            // Going by the descriptions, launch speed is cart speed times this value, capped by
            // Max Launch Speed. With defaults, 5 m/s gives 15 m/s, and 12 m/s would give 36, held
            // to 30.
            LaunchPerSpeed = Config.Bind("Knockback", "Launch Per Speed", 3f,
                new ConfigDescription(
                    "Enemy launch speed for every 1 m/s the cart is moving. 3 = a sprinting cart (~5 m/s) " +
                    "throws enemies at ~15 m/s.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            MaxLaunchSpeed = Config.Bind("Knockback", "Max Launch Speed", 30f,
                new ConfigDescription(
                    "Cap on how fast an enemy can be thrown (m/s).",
                    new AcceptableValueRange<float>(5f, 80f)));
            KnockbackLift = Config.Bind("Knockback", "Launch Lift", 0.35f,
                new ConfigDescription(
                    "How much enemies are thrown upward as well as away. 0 = flat, 1 = as much up as away.",
                    new AcceptableValueRange<float>(0f, 1f)));
            VehicleKnockbackMultiplier = Config.Bind("Knockback", "Vehicle Bumper Knockback", 3f,
                new ConfigDescription(
                    "Extra push from vehicles' built-in bumper hits. Applies to vehicles spawned after the change.",
                    new AcceptableValueRange<float>(1f, 20f)));

            // Damage is an integer percent of max health, not a flat amount. At 10, an enemy of
            // any size takes about ten damaging rams, and Damage Cooldown limits how often one
            // enemy can be hurt.
            DamagePercent = Config.Bind("Damage", "Damage Percent", 10,
                new ConfigDescription(
                    "Percent of the enemy's max health each ram takes, so big and small enemies take the " +
                    "same number of hits (10 = about 10 rams). 0 = no damage.",
                    new AcceptableValueRange<int>(0, 50)));
            DamageMinSpeed = Config.Bind("Damage", "Damage Min Speed", 2f,
                new ConfigDescription(
                    "Slowest a cart can be moving into an enemy and still hurt it (m/s). " +
                    "Walking with a cart is about 2, sprinting about 4+.",
                    new AcceptableValueRange<float>(0.3f, 8f)));
            DamageCooldown = Config.Bind("Damage", "Damage Cooldown", 1.5f,
                new ConfigDescription(
                    "Seconds before the same enemy can be hurt by a ram again, so pinning one against a " +
                    "wall doesn't shred it.",
                    new AcceptableValueRange<float>(0.3f, 10f)));

            LogHits = Config.Bind("Debug", "Log Hits", false,
                "Log every shove to the BepInEx log.");
        }
    }

    // ------------------------------------------------------------------ hurt-collider tuning
    // Adjusts the game's own bumper hurt colliders, once per collider.
    internal static class HurtColliderTweaks
    {
        /// <summary>
        /// Instance IDs of colliders already adjusted, shared by both methods. A collider reached a
        /// second time is left alone; without this, its force would be multiplied again on every
        /// call.
        /// </summary>
        private static readonly HashSet<int> Done = new HashSet<int>();

        // The small cart's bumper no longer damages enemies
        public static void SmallCartBumper(HurtCollider hurt)
        {
            // Enabled is checked before Done.Add, so a collider met while the mod is disabled
            // isn't recorded and can still be adjusted by a later call.
            if (hurt == null || !Plugin.Enabled.Value || !Done.Add(hurt.GetInstanceID())) return;
            hurt.enemyDamage = 0;
        }

        // Multiplies the vehicle bumper's enemy hit force and torque by the configured amount
        public static void VehicleBumper(HurtCollider hurt)
        {
            // Example: with multiplier 3, an enemy hit force of 10 becomes 30, and torque scales
            // the same way.
            if (hurt == null || !Plugin.Enabled.Value || !Done.Add(hurt.GetInstanceID())) return;
            float multiplier = Plugin.VehicleKnockbackMultiplier.Value;
            hurt.enemyHitForce *= multiplier;
            hurt.enemyHitTorque *= multiplier;
        }
    }

    [HarmonyPatch(typeof(ItemVehicle), "Start")]
    internal static class VehicleStartPatch
    {
        private static void Postfix(ItemVehicle __instance)
        {
            // With vehicles turned off, nothing is done: no bumper change and no ram detector.
            if (!Plugin.AffectVehicles.Value) return;
            // All three bumper sizes are adjusted, and a missing one arrives as null, which
            // VehicleBumper skips.
            HurtColliderTweaks.VehicleBumper(__instance.hurtColliderSmall);
            HurtColliderTweaks.VehicleBumper(__instance.hurtColliderMedium);
            HurtColliderTweaks.VehicleBumper(__instance.hurtColliderBig);
            RamDetector.AddTo(__instance.gameObject, isVehicle: true);
        }
    }

    [HarmonyPatch(typeof(PhysGrabCart), "Start")]
    internal static class CartStartPatch
    {
        private static void Postfix(PhysGrabCart __instance)
        {
            // Only small carts lose their bumper's enemy damage, and only while carts are
            // affected. GetComponent can return null, which SmallCartBumper ignores.
            if (Plugin.AffectCarts.Value && __instance.isSmallCart && __instance.smallCartHurtCollider != null)
                HurtColliderTweaks.SmallCartBumper(__instance.smallCartHurtCollider.GetComponent<HurtCollider>());
            // The ram detector is added to every cart, whatever the Affect Carts setting.
            RamDetector.AddTo(__instance.gameObject, isVehicle: false);
        }
    }
}
