/*
 * The persistent component that runs the arena modes. It subscribes Net to Photon events in Awake
 * and unsubscribes in OnDestroy. Each frame it ticks the lobby test and the minigame; while an
 * arena is live it sets the ring time for Sumo and Hot Potato and ticks Color Drop or Hot Potato
 * with the arena's state, and once the arena is gone it resets them.
 */
using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace Landafen.ArenaModes;

internal sealed class ArenaModesController : MonoBehaviour
{
    /// <summary>
    /// Whether an arena was live last frame, so the reset runs once when it ends.
    /// </summary>
    private bool inArena;

    void Awake()
    {
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    }

    void OnDestroy()
    {
        PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
    }

    static void OnEvent(EventData photonEvent)
    {
        try
        {
            Net.OnEvent(photonEvent);
        }
        catch (Exception exception) { Plugin.Log.LogError($"Network message error: {exception}"); }
    }

    void Update()
    {
        try
        {
            ArenaTest.Tick();
            Intermission.Tick();

            var arena = Modes.Arena;
            if (arena == null)
            {
                if (inArena)
                {
                    inArena = false;
                    ColorDrop.Reset();
                    HotPotato.Reset();
                    Modes.ArenaEnded();
                }
                return;
            }
            inArena = true;

            var mode = Modes.Current;
            // The ring time is the host's to set; the arena only counts it down there.
            if (mode == ArenaMode.Sumo) Modes.RingSeconds(arena) = Plugin.SumoRingSeconds.Value;
            else if (mode == ArenaMode.HotPotato) Modes.RingSeconds(arena) = Plugin.PotatoRingSeconds.Value;

            if (mode == ArenaMode.ColorDrop) ColorDrop.Tick(Modes.State);
            else if (mode == ArenaMode.HotPotato) HotPotato.Tick(Modes.State);
        }
        catch (Exception exception) { Plugin.Log.LogError($"Update error: {exception}"); }
    }
}
