/*
 * Speeds up the local player's stamina refill by rewriting two private PlayerController fields
 * before every Update. Plugin binds the switch, the multiplier (1 to 10) and the delay (0 to 3 s),
 * and RegenPatch reads them every frame, so changes take effect at once.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;

namespace Landafen.FasterStaminaRegen;

internal static class Plugin
{
    public const string Guid = "FasterStaminaRegen";
    public const string Name = "Faster Stamina Regen";
    public const string Version = "1.0.0";

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> RegenMultiplier;
    internal static ConfigEntry<float> RegenDelay;

    internal static void Init(ModuleConfig Config, ManualLogSource Logger)
    {
        Enabled = Config.Bind("General", "Enabled", true, "Faster stamina regen. Only affects your own player, so each player installs it for themselves.");
        RegenMultiplier = Config.Bind("General", "Regen Speed Multiplier", 2f, new ConfigDescription("How much faster stamina refills. 1 = vanilla, 2 = twice as fast.", new AcceptableValueRange<float>(1f, 10f)));
        RegenDelay = Config.Bind("General", "Regen Delay Seconds", 0.5f, new ConfigDescription("Wait after you stop sprinting before stamina starts refilling. Vanilla is 1.", new AcceptableValueRange<float>(0f, 3f)));

        Logger.LogInfo("Faster Stamina Regen 1.0.0 loaded.");
    }
}

[HarmonyPatch(typeof(PlayerController), "Update")]
internal static class RegenPatch
{
    private static readonly AccessTools.FieldRef<PlayerController, float> RechargeAmount =
        AccessTools.FieldRefAccess<PlayerController, float>("sprintRechargeAmount");
    private static readonly AccessTools.FieldRef<PlayerController, float> RechargeTime =
        AccessTools.FieldRefAccess<PlayerController, float>("sprintRechargeTime");

    /// <summary>
    /// The originals are captured on the first Update of each new controller and reused afterwards.
    /// The multiplier always applies to the original and never compounds: an original amount a with
    /// multiplier 2 stays 2a on every frame, not 4a.
    /// </summary>
    private static PlayerController seen;
    private static float baseAmount;
    private static float baseTime;

    // Rewrites the recharge values every Update, keeping the originals for when the mod is off.
    private static void Prefix(PlayerController __instance)
    {
        if (__instance != seen)
        {
            seen = __instance;
            baseAmount = RechargeAmount(__instance);
            baseTime = RechargeTime(__instance);
        }

        bool on = Plugin.Enabled.Value;
        // Turning the mod off writes the captured originals back on the next Update.
        RechargeAmount(__instance) = on ? baseAmount * Plugin.RegenMultiplier.Value : baseAmount;
        RechargeTime(__instance) = on ? Plugin.RegenDelay.Value : baseTime;
    }
}
