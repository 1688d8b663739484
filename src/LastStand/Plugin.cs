/*
 * Binds the Last Stand settings and rewrites a stored voice-line value once if it contains the
 * listed character sequences. It then subscribes the network handler and creates one hidden,
 * persistent runner object carrying the buff, banner and watcher components. Init must run before
 * any of those components or patches read the static ConfigEntry fields. The Fields class binds
 * private game fields by name and builds on them the alive and last-standing checks the rest of
 * the mod uses. RandomLine supplies the chat line the watcher sends when the buff starts.
 */
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Landafen.LastStand;

/// <summary>
/// When you become the only living player, switch to a buffed state until a teammate is revived.
/// Works in singleplayer and in multiplayer, and other players can see who is last standing.
///
/// Speed, jump height, stamina drain/regen and grab stats are temporary value boosts. Immobilization
/// immunity stops the game applying controller changes while the buff is active. Turning it off as
/// soon as a teammate is alive leaves you normal.
/// </summary>
internal static class Plugin
{
    public const string Guid = "LastStand";
    public const string Name = "Last Stand";
    public const string Version = "2.0.0";

    /// <summary>
    /// Only used as the default: once the config file holds a value, that stored value is what
    /// RandomLine reads.
    /// </summary>
    private const string DefaultLines =
        "I am alive, I am here, I am trying.|" +
        "I am alive, but I'm not living.|" +
        "Even if I'm dying, until I actually die, I am still living.|" +
        "yoyoyoyoyoyoyoyoyoyo|" +
        "Resurrection of dumb robot successful|" +
        "If at first you don’t succeed, then ruuuuuuuuuuuuuuuuuuun!|" +
        "Please. Have mercy. I’ve been wearing the same underwear since Tuesday.";

    internal static MonoBehaviour Instance;
    internal static ManualLogSource Log;

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> PlayVoiceLine;
    internal static ConfigEntry<string> VoiceLines;
    internal static ConfigEntry<bool> ShowBanner;
    internal static ConfigEntry<float> SpeedMultiplier;
    internal static ConfigEntry<float> JumpMultiplier;
    internal static ConfigEntry<int> ExtraJumps;
    internal static ConfigEntry<float> StaminaRegenMultiplier;
    internal static ConfigEntry<float> StaminaDrainMultiplier;
    internal static ConfigEntry<float> StrengthMultiplier;
    internal static ConfigEntry<float> RangeMultiplier;
    internal static ConfigEntry<float> ThrowMultiplier;
    internal static ConfigEntry<bool> ImmobilizeImmunity;

    internal static void Init(ModuleConfig Config, ManualLogSource Logger)
    {
        Instance = LandafenPlugin.Instance;
        Log = Logger;

        // The watcher reads this every frame, so switching it off stops new activations; an avatar
        // already buffed keeps its entry until IsBuffed drops it.
        Enabled = Config.Bind("General", "Enabled", true,
            "Whenever you become the only living player (at round start in solo, or when your last teammate dies), you get temporary buffs until a teammate is revived. Everyone in the lobby should have this mod.");
        PlayVoiceLine = Config.Bind("Voice", "Play Voice Line", true,
            "Say a random line in your own TTS voice when Last Stand switches on.");
        VoiceLines = Config.Bind("Voice", "Voice Lines", DefaultLines,
            "Lines to pick from, separated by | characters.");
        ShowBanner = Config.Bind("Visuals", "Show Last Standing Banner", true,
            "Show a big \"LAST STANDING!\" message, then a reminder at the top of the screen while it lasts. Other players see who is last standing.");

        SpeedMultiplier = Config.Bind("Buffs", "Speed Multiplier", 1.5f,
            new ConfigDescription("Walk, sprint and crouch speed.", new AcceptableValueRange<float>(1f, 4f)));
        JumpMultiplier = Config.Bind("Buffs", "Jump Multiplier", 1.5f,
            new ConfigDescription("Jump height.", new AcceptableValueRange<float>(1f, 4f)));
        ExtraJumps = Config.Bind("Buffs", "Extra Jumps", 1,
            new ConfigDescription("Extra mid-air jumps.", new AcceptableValueRange<int>(0, 5)));
        StaminaRegenMultiplier = Config.Bind("Buffs", "Stamina Regen Multiplier", 1.5f,
            new ConfigDescription("How much faster stamina refills. 1 = normal.", new AcceptableValueRange<float>(1f, 5f)));
        // The range stops at 1, so this can only slow the drain, and the regen range starts at 1,
        // so that one can only speed up the refill.
        StaminaDrainMultiplier = Config.Bind("Buffs", "Stamina Drain Multiplier", 0.75f,
            new ConfigDescription("How fast sprinting uses stamina. 1 = normal, 0.5 = half as fast.", new AcceptableValueRange<float>(0.1f, 1f)));
        StrengthMultiplier = Config.Bind("Buffs", "Grab Strength Multiplier", 2f,
            new ConfigDescription("How heavy things you can carry.", new AcceptableValueRange<float>(1f, 10f)));
        RangeMultiplier = Config.Bind("Buffs", "Grab Range Multiplier", 1.5f,
            new ConfigDescription("How far you can grab from.", new AcceptableValueRange<float>(1f, 4f)));
        ThrowMultiplier = Config.Bind("Buffs", "Throw Strength Multiplier", 1.5f,
            new ConfigDescription("How hard you throw.", new AcceptableValueRange<float>(1f, 5f)));
        // Every blocking patch reads this through LastStandState.Immune on each call, so toggling
        // it takes effect at once.
        ImmobilizeImmunity = Config.Bind("Buffs", "Immobilization Immunity", true,
            "Can't be grabbed, knocked over, launched, stunned, slowed, frozen, pulled or have gravity changed. Note: this also stops you getting into vehicles while it lasts.");

        // Older builds stored the default lines as mojibake (UTF-8 bytes read as Windows-1252).
        string readValue = VoiceLines.Value;
        // When a replacement changes the text, the new value is written back, so the config file
        // holds it from then on and later starts find nothing to change.
        string fixedValue = readValue.Replace("â€™", "’").Replace("â€”", "—");
        if (fixedValue != readValue)
            VoiceLines.Value = fixedValue;

        // The event handler is subscribed once here, before any activation can be sent.
        LastStandNetwork.Register();

        GameObject runner = new GameObject("LastStand Runner");
        // HideAndDontSave and DontDestroyOnLoad keep the runner and its three components alive
        // across scene loads, so they run in every level.
        runner.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(runner);
        runner.AddComponent<LastStandBuffs>();
        runner.AddComponent<LastStandBanner>();
        runner.AddComponent<LastStandWatcher>();

        Log.LogInfo("Last Stand " + Version + " loaded.");
    }

    internal static string RandomLine()
    {
        // Example: "a| |b " gives ["a", "b"]. The int Range excludes its upper bound, so any index
        // from 0 to Length - 1 can be picked. Returns null when no non-empty line is left, and the
        // watcher then sends nothing.
        string[] lines = VoiceLines.Value.Split('|').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        return lines.Length > 0 ? lines[UnityEngine.Random.Range(0, lines.Length)] : null;
    }
}

/// <summary>
/// Accessors for private game fields, and helpers that read a player's state from them.
/// </summary>
internal static class Fields
{
    /// <summary>
    /// Each accessor is bound by field name and reads or writes that private field directly on the
    /// given instance.
    /// </summary>
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsLocal =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isLocal");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsDisabled =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> DeadSet =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, string> PlayerName =
        AccessTools.FieldRefAccess<PlayerAvatar, string>("playerName");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, PlayerTumble> Tumble =
        AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble>("tumble");
    internal static readonly AccessTools.FieldRef<PlayerTumble, PlayerAvatar> TumbleOwner =
        AccessTools.FieldRefAccess<PlayerTumble, PlayerAvatar>("playerAvatar");
    internal static readonly AccessTools.FieldRef<PlayerHealth, int> MaxHealth =
        AccessTools.FieldRefAccess<PlayerHealth, int>("maxHealth");
    internal static readonly AccessTools.FieldRef<PlayerController, int> JumpExtra =
        AccessTools.FieldRefAccess<PlayerController, int>("JumpExtra");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> Spawned =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("spawned");

    internal static bool IsMine(PlayerAvatar player)
    {
        if (player == null)
            return false;

        if (IsLocal(player))
            return true;

        // Fall back to the local controller's avatar when isLocal isn't set.
        PlayerController controller = PlayerController.instance;
        // Example: an avatar with isLocal false still counts as the local one when it is the
        // avatar PlayerController.instance controls.
        return controller != null && controller.playerAvatarScript == player;
    }

    internal static bool IsAlive(PlayerAvatar player)
    {
        // Being disabled or marked dead both count as not alive, and a null avatar is not alive.
        return player != null && !IsDisabled(player) && !DeadSet(player);
    }

    // True when no other player is alive.
    internal static bool IsLastStanding(PlayerAvatar player)
    {
        // Without a GameDirector there is no list to check, so the player counts as last standing.
        if (GameDirector.instance == null)
            return true;
        // In solo the list holds only the player, who is skipped, so this returns true; a single
        // living teammate makes it false.
        foreach (PlayerAvatar other in GameDirector.instance.PlayerList)
        {
            if (other == null || other == player)
                continue;
            if (IsAlive(other))
                return false;
        }
        return true;
    }
}
