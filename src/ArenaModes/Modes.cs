/*
 * What the mode classes know about the live arena and its players. Current is the mode the arena
 * plays: the host picks it once per arena (the lobby test's choice, else the minigame setting,
 * else the General setting; Random becomes one of the six) and sends it to everyone with "mode",
 * and clients play what the host sent. The arena's own lists, spots, state and ring time are read
 * through field references, and the player helpers go by Photon actor number.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Landafen.ArenaModes;

internal static class Modes
{
    internal static readonly AccessTools.FieldRef<Arena, List<Item>> ItemsMid =
        AccessTools.FieldRefAccess<Arena, List<Item>>("itemsMid");
    internal static readonly AccessTools.FieldRef<Arena, List<Item>> ItemsGuns =
        AccessTools.FieldRefAccess<Arena, List<Item>>("itemsGuns");
    internal static readonly AccessTools.FieldRef<Arena, List<Item>> ItemsMelee =
        AccessTools.FieldRefAccess<Arena, List<Item>>("itemsMelee");
    internal static readonly AccessTools.FieldRef<Arena, List<Item>> ItemsCarts =
        AccessTools.FieldRefAccess<Arena, List<Item>>("itemsCarts");
    internal static readonly AccessTools.FieldRef<Arena, Transform> ItemVolumes =
        AccessTools.FieldRefAccess<Arena, Transform>("itemVolumes");
    internal static readonly AccessTools.FieldRef<Arena, List<ArenaPlatform>> Platforms =
        AccessTools.FieldRefAccess<Arena, List<ArenaPlatform>>("platforms");
    internal static readonly AccessTools.FieldRef<Arena, Sound> WarningSound =
        AccessTools.FieldRefAccess<Arena, Sound>("soundWarning");
    /// <summary>
    /// Seconds each floor ring lasts before it sinks; the controller sets it for Sumo and Hot
    /// Potato.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Arena, float> RingSeconds =
        AccessTools.FieldRefAccess<Arena, float>("ringTime");
    private static readonly AccessTools.FieldRef<Arena, Arena.States> state =
        AccessTools.FieldRefAccess<Arena, Arena.States>("currentState");

    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> isDisabled =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> deadSet =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
    private static readonly AccessTools.FieldRef<PlayerAvatar, string> playerName =
        AccessTools.FieldRefAccess<PlayerAvatar, string>("playerName");

    /// <summary>
    /// The arena the pick below belongs to; a new arena gets a new pick.
    /// </summary>
    private static Arena pickedFor;
    private static ArenaMode picked;
    /// <summary>
    /// The last mode the host sent, kept until the arena it was for ends; null before one arrives.
    /// </summary>
    private static ArenaMode? hostPick;
    private static readonly ArenaMode[] Six =
        [ArenaMode.Sumo, ArenaMode.HotPotato, ArenaMode.ColorDrop, ArenaMode.Shootout, ArenaMode.BatterUp, ArenaMode.Classic];

    internal static Arena Arena => Arena.instance;

    /// <summary>
    /// 1 to 3 while the floor rings are played, 8 once the arena is over; 0 with no arena.
    /// </summary>
    internal static int State => Arena != null ? (int)state(Arena) : 0;

    /// <summary>
    /// The mode the live arena plays, never Random; Classic counts as Off, since both leave the
    /// rules to the game. Off with no arena, and on a client until the host's pick arrives.
    /// </summary>
    internal static ArenaMode Current
    {
        get
        {
            var arena = Arena;
            if (arena == null) return ArenaMode.Off;
            ArenaMode mode;
            if (PhotonNetwork.IsMasterClient)
            {
                if (arena != pickedFor)
                {
                    pickedFor = arena;
                    picked = Pick();
                    Plugin.Log.LogInfo($"Arena mode: {Title(picked)}.");
                    Net.Send("mode", (int)picked);
                }
                mode = picked;
            }
            else mode = hostPick ?? ArenaMode.Off;
            return mode == ArenaMode.Classic ? ArenaMode.Off : mode;
        }
    }

    /// <summary>
    /// The lobby test's mode first, then the minigame's, then the General setting. Random becomes
    /// one of the six, Color Drop only where the arena has the platforms for it.
    /// </summary>
    private static ArenaMode Pick()
    {
        var mode = ArenaTest.ModeOverride ?? Intermission.ModeOverride ?? Plugin.Mode.Value;
        if (mode != ArenaMode.Random) return mode;
        var choices = Six.Where(m => m != ArenaMode.ColorDrop || ColorDrop.Usable).ToArray();
        return choices[Random.Range(0, choices.Length)];
    }

    // The host's pick, sent to everyone when the host's arena starts.
    internal static void OnMode(object[] args)
    {
        if (args.Length >= 1 && args[0] is int mode) hostPick = (ArenaMode)mode;
    }

    /// <summary>
    /// Called by the controller when the arena is gone, so the next arena waits for a new pick.
    /// </summary>
    internal static void ArenaEnded()
    {
        pickedFor = null;
        hostPick = null;
    }

    internal static string Title(ArenaMode mode) => mode switch
    {
        ArenaMode.Sumo => "Sumo",
        ArenaMode.HotPotato => "Hot Potato",
        ArenaMode.ColorDrop => "Color Drop",
        ArenaMode.Shootout => "Shootout",
        ArenaMode.BatterUp => "Batter Up",
        ArenaMode.Classic => "Classic",
        _ => mode.ToString()
    };

    /// <summary>
    /// Seconds from now until a server timestamp; the subtraction wraps like the timestamps do.
    /// </summary>
    internal static float SecondsUntil(int serverMs) => unchecked(serverMs - PhotonNetwork.ServerTimestamp) / 1000f;

    /// <summary>
    /// A fresh list each call, so callers may kill players while going through it.
    /// </summary>
    internal static List<PlayerAvatar> Alive() => SemiFunc.PlayerGetAll().Where(IsAlive).ToList();

    internal static bool IsAlive(PlayerAvatar avatar) => avatar != null && !isDisabled(avatar) && !deadSet(avatar);

    // The owner's actor number, or -1 without a network view.
    internal static int Actor(PlayerAvatar avatar) =>
        avatar != null && avatar.photonView != null && avatar.photonView.Owner != null ? avatar.photonView.Owner.ActorNumber : -1;

    internal static PlayerAvatar ByActor(int actor) => SemiFunc.PlayerGetAll().FirstOrDefault(a => Actor(a) == actor);

    internal static string NameOf(PlayerAvatar avatar)
    {
        var name = avatar != null ? playerName(avatar) : null;
        return string.IsNullOrEmpty(name) ? "Someone" : name;
    }
}
