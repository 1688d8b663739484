/*
 * Adds enemies on the host after each extraction, sized by the run's money. Plugin binds the
 * switches and limits. The postfix on RoundDirector.ExtractionCompleted reads the extraction
 * counters, works out the wave size, and starts Spawner.SpawnWave as a coroutine on
 * LandafenPlugin.Instance. MinDistance and Delay are bound here but not read by this postfix.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace Landafen.ExtractionEnemyWaves;

internal static class Plugin
{
    public const string Guid = "ExtractionEnemyWaves";
    public const string Name = "Extraction Enemy Waves";

    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<int> MoneyPerEnemy;
    internal static ConfigEntry<int> BaseEnemies;
    internal static ConfigEntry<int> MaxEnemies;
    internal static ConfigEntry<bool> AfterFinalExtraction;
    internal static ConfigEntry<float> MinDistance;
    internal static ConfigEntry<float> Delay;

    internal static void Init(ModuleConfig Config, ManualLogSource Logger)
    {
        Log = Logger;
        Enabled = Config.Bind("General", "Enabled", true, "More enemies spawn after each completed extraction, scaling with how much money the team has. Only the host needs this.");
        MoneyPerEnemy = Config.Bind("Scaling", "Money Per Extra Enemy", 20, new ConfigDescription("One extra enemy for every this many thousand dollars in the bank (the $K shown in the truck).", new AcceptableValueRange<int>(1, 200)));
        BaseEnemies = Config.Bind("Scaling", "Base Extra Enemies", 1, new ConfigDescription("Enemies added after every extraction, before counting money.", new AcceptableValueRange<int>(0, 10)));
        // The allowed range caps this at 3, so the clamp below never lets a wave exceed 3,
        // whatever the money.
        MaxEnemies = Config.Bind("Scaling", "Max Extra Enemies", 3, new ConfigDescription("Most enemies one extraction can add (3 at most).", new AcceptableValueRange<int>(1, 3)));
        AfterFinalExtraction = Config.Bind("Scaling", "After Final Extraction", true, "Also spawn a wave after the last extraction of the level (for the run back to the truck).");
        MinDistance = Config.Bind("Spawning", "Min Distance From Players", 25f, new ConfigDescription("New enemies never appear closer than this (meters) to any living player.", new AcceptableValueRange<float>(8f, 60f)));
        Delay = Config.Bind("Spawning", "Spawn Delay", 3f, new ConfigDescription("Seconds after the extraction finishes before the wave spawns.", new AcceptableValueRange<float>(0f, 30f)));
    }
}

// Host only. The final extraction of the level is the one where extractionPointsCompleted
// reaches extractionPoints.
[HarmonyPatch(typeof(RoundDirector), "ExtractionCompleted")]
internal static class ExtractionCompletedPatch
{
    private static readonly AccessTools.FieldRef<RoundDirector, int> Completed =
        AccessTools.FieldRefAccess<RoundDirector, int>("extractionPointsCompleted");
    private static readonly AccessTools.FieldRef<RoundDirector, int> Total =
        AccessTools.FieldRefAccess<RoundDirector, int>("extractionPoints");

    private static void Postfix(RoundDirector __instance)
    {
        // Runs only for the host or in singleplayer, and only while RunIsLevel holds.
        if (!Plugin.Enabled.Value || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (!SemiFunc.RunIsLevel()) return;

        // As a postfix, this sees the counters as ExtractionCompleted leaves them; >= also treats
        // any overshoot as final.
        bool last = Completed(__instance) >= Total(__instance);
        if (last && !Plugin.AfterFinalExtraction.Value) return;

        int money = SemiFunc.StatGetRunCurrency();
        // Integer division counts whole steps of money. For example, 1 base, 45 in the bank and 20
        // per enemy give 1 + 2 = 3, and Max(1) guards against a zero divisor. The clamp then
        // limits the count to Max Extra Enemies, so 3 with a max of 2 spawns 2.
        int count = Plugin.BaseEnemies.Value + money / Mathf.Max(1, Plugin.MoneyPerEnemy.Value);
        count = Mathf.Clamp(count, 0, Plugin.MaxEnemies.Value);
        if (count <= 0) return;

        Plugin.Log.LogInfo($"Extraction done with ${money}K in the bank: spawning {count} more enemies.");
        LandafenPlugin.Instance.StartCoroutine(Spawner.SpawnWave(count));
    }
}
