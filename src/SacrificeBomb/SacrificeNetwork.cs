/*
 * Sets off the sacrifice explosion on every client through one custom Photon event. In
 * multiplayer, SendExplosion raises the event to all receivers, the sender included, with the
 * blast position and the enemy's view ID. OnEvent unpacks that payload and calls Explode. In
 * singleplayer, SendExplosion calls Explode directly. Explode spawns the visual and damaging blast
 * from a lazily built, cached explosion component. Only the master client, or the single player,
 * also hurts the enemy directly.
 */
using System;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Landafen.SacrificeBomb;

/// <summary>
/// Sets off the death explosion on every client.
/// </summary>
internal static class SacrificeNetwork
{
    /// <summary>
    /// OnEvent ignores every other event code, so all clients must agree on this value.
    /// </summary>
    const byte EventCode = 174; // custom Photon event code

    static readonly AccessTools.FieldRef<Enemy, EnemyHealth> HealthOf = AccessTools.FieldRefAccess<Enemy, EnemyHealth>("Health");
    static readonly AccessTools.FieldRef<ParticleScriptExplosion, GameObject> ExplosionPrefab =
        AccessTools.FieldRefAccess<ParticleScriptExplosion, GameObject>("explosionPrefab");

    static ParticleScriptExplosion explosion;

    internal static void Register()
    {
        // Each call adds another handler, so registering twice would make every event explode
        // twice.
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    }

    /// <summary>In multiplayer, broadcasts the explosion to all clients, this one included.
    /// Otherwise it is set off locally.</summary>
    public static void SendExplosion(PlayerAvatar me, Enemy enemy, Vector3 position)
    {
        if (SemiFunc.IsMultiplayer())
        {
            // -1 marks "no view". Receivers then get a null enemy and play only the blast, with no
            // direct enemy damage.
            PhotonView view = enemy.GetComponentInParent<PhotonView>();
            // ReceiverGroup.All includes the sender, which is why this branch does not also call
            // Explode locally.
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.All };
            PhotonNetwork.RaiseEvent(
                EventCode,
                new object[] { position, view != null ? view.ViewID : -1 },
                options,
                SendOptions.SendReliable);
        }
        else
        {
            Explode(position, enemy);
        }
    }

    static void OnEvent(EventData e)
    {
        if (e.Code != EventCode)
            return;

        try
        {
            // A payload with the wrong shape or types throws InvalidCastException or
            // IndexOutOfRangeException here. The catch below turns that into a warning.
            object[] data = (object[])e.CustomData;
            Vector3 position = (Vector3)data[0];
            int viewId = (int)data[1];

            // PhotonView.Find gives null for an ID this client doesn't know, and the blast then
            // still plays without the direct enemy hit.
            PhotonView view = viewId >= 0 ? PhotonView.Find(viewId) : null;
            Enemy enemy = view != null ? view.GetComponentInChildren<Enemy>() : null;

            Explode(position, enemy);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Bad sacrifice message: " + exception.Message);
        }
    }

    static void Explode(Vector3 position, Enemy enemy)
    {
        ParticleScriptExplosion blast = GetExplosion();
        if (blast != null)
        {
            // Teammate damage is either 75 or 0.
            int teamDamage = Plugin.HurtTeammates.Value ? 75 : 0;
            // EnemyDamage goes into the blast here and again, on the host, into the direct hit
            // below.
            blast.Spawn(position, Plugin.ExplosionSize.Value, teamDamage, Plugin.EnemyDamage.Value, 2f, false, false, 1.5f, 10f);
        }

        // Only the host hurts the enemy directly, so it is hurt once.
        if (enemy != null && SemiFunc.IsMasterClientOrSingleplayer())
        {
            // The direct hit is applied with an upward direction vector.
            EnemyHealth health = HealthOf(enemy);
            if (health != null)
                health.Hurt(Plugin.EnemyDamage.Value, Vector3.up);
        }
    }

    /// <summary>Builds its own explosion, borrowing the preset of a grenade-style explosion.</summary>
    internal static ParticleScriptExplosion GetExplosion()
    {
        // Cached across calls. DontDestroyOnLoad keeps the object through scene loads, and Unity's
        // null check lets a destroyed instance be rebuilt.
        if (explosion != null)
            return explosion;

        ExplosionPreset preset = FindGrenadePreset();
        if (preset == null)
        {
            Plugin.Log.LogError("Couldn't find a grenade explosion to copy; no blast effect will play.");
            return null;
        }

        // A throwaway object of our own, borrowing the preset.
        GameObject owner = new GameObject("SacrificeBomb Explosion");
        // Kept alive across scene loads so the cached component stays usable.
        UnityEngine.Object.DontDestroyOnLoad(owner);
        explosion = owner.AddComponent<ParticleScriptExplosion>();
        explosion.explosionPreset = preset;
        // Sets the private prefab field through the reflection handle. Resources.Load gives null
        // if nothing is at that path.
        ExplosionPrefab(explosion) = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
        return explosion;
    }

    /// <summary>Looks for an explosion preset on the known explosive items first, then on any item.</summary>
    static ExplosionPreset FindGrenadePreset()
    {
        // These paths are tried in order, and the first prefab with a non-null preset wins.
        foreach (string path in new[]
        {
            "Items/Item Grenade Explosive",
            "Items/Item Grenade Duct Taped",
            "Items/Item Mine Explosive",
        })
        {
            GameObject prefab = Resources.Load<GameObject>(path);
            ParticleScriptExplosion found = prefab != null ? prefab.GetComponentInChildren<ParticleScriptExplosion>(true) : null;
            if (found != null && found.explosionPreset != null)
                return found.explosionPreset;
        }

        // Fallback: scans every prefab under Items and takes the first one with a preset.
        foreach (GameObject prefab in Resources.LoadAll<GameObject>("Items"))
        {
            ParticleScriptExplosion found = prefab.GetComponentInChildren<ParticleScriptExplosion>(true);
            if (found != null && found.explosionPreset != null)
                return found.explosionPreset;
        }

        // Null makes GetExplosion log an error and return null. Explode then skips the blast but
        // still applies the direct enemy damage.
        return null;
    }
}
