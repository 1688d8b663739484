/*
 * A persistent component that forwards Photon events, scene loads and per-frame updates to Respawn
 * and Ownership. It subscribes in Awake and unsubscribes in OnDestroy.
 */
using System;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Landafen.HandsOffMyLoot;

internal sealed class HandsOffMyLootController : MonoBehaviour
{
    /// <summary>
    /// Points to the most recently awakened controller.
    /// </summary>
    internal static HandsOffMyLootController? Instance;

    void Awake()
    {
        Instance = this;
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    void OnDestroy()
    {
        PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    // Every scene change.
    static void OnSceneLoaded(Scene scene, LoadSceneMode mode) => Ownership.OnSceneLoaded();

    void OnEvent(ExitGames.Client.Photon.EventData photonEvent)
    {
        // Both handlers share one try, so an exception in Respawn.OnEvent also skips
        // Ownership.OnEvent for that event.
        try
        {
            Respawn.OnEvent(photonEvent);
            Ownership.OnEvent(photonEvent);
        }
        catch (Exception exception) { Plugin.Log.LogError($"Network message error: {exception}"); }
    }

    void Update()
    {
        try
        {
            Respawn.Tick();
            Ownership.Tick();
        }
        catch (Exception exception) { Plugin.Log.LogError($"Update error: {exception}"); }
    }
}
