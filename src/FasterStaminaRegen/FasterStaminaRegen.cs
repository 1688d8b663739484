/*
 * Speeds up the local player's stamina refill by rewriting two private PlayerController fields
 * before every Update. The first time a controller is seen, its original recharge amount and delay
 * are saved. After that, each frame sets the amount to the saved base times the multiplier and the
 * delay to the configured seconds, or sets both back to the saved values when the mod is disabled.
 * Because the base values are kept, toggling Enabled or changing the multiplier never compounds.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Landafen.FasterStaminaRegen
{
    internal static class Plugin
    {
        public const string Guid = "FasterStaminaRegen";
        public const string Name = "Faster Stamina Regen";
        public const string Version = "1.0.0";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> RegenMultiplier;
        internal static ConfigEntry<float> RegenDelay;

        internal static void Init(ModuleConfig Config, BepInEx.Logging.ManualLogSource Logger)
        {
            Enabled = Config.Bind("General", "Enabled", true,
                "Faster stamina regen. Only affects your own player, so each player installs it for themselves.");

            RegenMultiplier = Config.Bind("General", "Regen Speed Multiplier", 2f,
                new ConfigDescription(
                    "How much faster stamina refills. 1 = vanilla, 2 = twice as fast.",
                    new AcceptableValueRange<float>(1f, 10f)));

            RegenDelay = Config.Bind("General", "Regen Delay Seconds", 0.5f,
                new ConfigDescription(
                    "Wait after you stop sprinting before stamina starts refilling. Vanilla is 1.",
                    new AcceptableValueRange<float>(0f, 3f)));

            Logger.LogInfo("Faster Stamina Regen 1.0.0 loaded.");
        }
    }

    [HarmonyPatch(typeof(PlayerController), "Update")]
    internal static class RegenPatch
    {
        /// <summary>
        /// FieldRefAccess returns a reference to the private field, so the calls below can both
        /// read it and assign to it.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerController, float> RechargeAmount =
            AccessTools.FieldRefAccess<PlayerController, float>("sprintRechargeAmount");

        private static readonly AccessTools.FieldRef<PlayerController, float> RechargeTime =
            AccessTools.FieldRefAccess<PlayerController, float>("sprintRechargeTime");

        /// <summary>
        /// Base values are cached for one controller only; a new instance replaces them on its
        /// first Update.
        /// </summary>
        private static PlayerController seen;
        private static float baseAmount;
        private static float baseTime;

        private static void Prefix(PlayerController __instance)
        {
            if (__instance != seen)
            {
                seen = __instance;
                baseAmount = RechargeAmount(__instance);
                baseTime = RechargeTime(__instance);
            }

            bool faster = Plugin.Enabled.Value;
            // Example: a base of 1 with a multiplier of 2 writes 2 on every frame, not 2, 4, 8,
            // because the value is always computed from baseAmount.
            RechargeAmount(__instance) = faster ? baseAmount * Plugin.RegenMultiplier.Value : baseAmount;
            RechargeTime(__instance) = faster ? Plugin.RegenDelay.Value : baseTime;
        }
    }
}
