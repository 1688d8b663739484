/*
 * Spreads a sacrifice explosion across the lobby and plays it on each machine. In multiplayer,
 * SendExplosion raises a reliable Photon event carrying the blast position and the enemy's
 * PhotonView ID; in singleplayer it calls Explode directly. OnEvent, hooked by Register, unpacks
 * that pair, finds the enemy again by view ID and calls Explode. Explode spawns a
 * ParticleScriptExplosion built once from a grenade preset and cached in a static field. The
 * master client or single player then hurts the enemy directly.
 */
using System;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Landafen.Core;
using Landafen.SacrificeBomb;

namespace Landafen.SacrificeBomb;

// How the explosion reaches the whole lobby, and is drawn on everyone's screen.
internal static class SacrificeNetwork
{
    /// <summary>
    /// OnEvent ignores every event with any other code, so this value must not be shared with
    /// another event the lobby sends.
    /// </summary>
    private const byte EventCode = 174;

    private static readonly AccessTools.FieldRef<Enemy, EnemyHealth> HealthOf =
        AccessTools.FieldRefAccess<Enemy, EnemyHealth>("Health");

    private static readonly AccessTools.FieldRef<ParticleScriptExplosion, GameObject> ExplosionPrefab =
        AccessTools.FieldRefAccess<ParticleScriptExplosion, GameObject>("explosionPrefab");

    private static ParticleScriptExplosion explosion;

    public static void Register()
    {
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    }

    // In multiplayer the event goes to everyone, the sender included, and each machine
    // explodes when it arrives. In singleplayer it explodes right away.
    public static void SendExplosion(PlayerAvatar me, Enemy enemy, Vector3 position)
    {
        if (SemiFunc.IsMultiplayer())
        {
            // The enemy travels as its view ID. -1 marks an enemy with no PhotonView, which
            // receivers turn back into no enemy.
            var view = enemy.GetComponentInParent<PhotonView>();
            PhotonNetwork.RaiseEvent(
                EventCode,
                new object[] { position, view != null ? view.ViewID : -1 },
                new RaiseEventOptions { Receivers = ReceiverGroup.All },
                SendOptions.SendReliable);
            // ReceiverGroup.All delivers the event to the sender too, so returning here keeps the
            // sender from exploding twice.
            return;
        }

        Explode(position, enemy);
    }

    private static void OnEvent(EventData e)
    {
        if (e.Code != EventCode)
        {
            return;
        }

        try
        {
            // The payload must match what SendExplosion builds: a Vector3, then an int. Any other
            // shape throws on a cast and is caught below.
            var data = (object[])e.CustomData;
            var position = (Vector3)data[0];
            var viewId = (int)data[1];

            // When the view is gone on this machine, the blast still plays and only the direct
            // hurt is skipped.
            var view = viewId >= 0 ? PhotonView.Find(viewId) : null;
            var enemy = view != null ? view.GetComponentInChildren<Enemy>() : null;

            Explode(position, enemy);
        }
        catch (Exception ex)
        {
            // A message from a client that isn't sending this format.
            Plugin.Log.LogWarning($"Bad sacrifice message: {ex.Message}");
        }
    }

    private static void Explode(Vector3 position, Enemy enemy)
    {
        var explosion = GetExplosion();
        if (explosion != null)
        {
            // The setting switches this argument between 75 and 0; the other arguments to Spawn
            // are fixed.
            var damageTeammates = Plugin.HurtTeammates.Value ? 75 : 0;
            explosion.Spawn(
                position,
                Plugin.ExplosionSize.Value,
                damageTeammates,
                Plugin.EnemyDamage.Value,
                2f,
                false,
                false,
                1.5f,
                10f);
        }

        // Only one machine removes the enemy's health, and it replicates to everyone.
        if (enemy != null && SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Reads the Enemy's private Health field. This Hurt applies EnemyDamage in addition to
            // the enemy damage value passed to the explosion above.
            var health = HealthOf(enemy);
            if (health != null)
            {
                health.Hurt(Plugin.EnemyDamage.Value, Vector3.up);
            }
        }
    }

    // Built once on a persistent object, using the preset a grenade's explosion uses.
    private static ParticleScriptExplosion GetExplosion()
    {
        // Reused while the cached component survives; if Unity destroys it, it compares equal to
        // null and is rebuilt on the next call.
        if (explosion != null)
        {
            return explosion;
        }

        var preset = FindGrenadePreset();
        if (preset == null)
        {
            Plugin.Log.LogError("Couldn't find a grenade explosion to copy; no blast effect will play.");
            return null;
        }

        // Kept across scene loads so one explosion component serves every level.
        var runner = new GameObject("SacrificeBomb Explosion");
        UnityEngine.Object.DontDestroyOnLoad(runner);

        explosion = runner.AddComponent<ParticleScriptExplosion>();
        explosion.explosionPreset = preset;
        // The prefab field is private, so it is assigned by reference.
        ExplosionPrefab(explosion) = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
        return explosion;
    }

    // Tries the known explosive items first, then any item with an explosion.
    private static ExplosionPreset FindGrenadePreset()
    {
        // Paths are tried in order, and the first prefab with a child explosion script that has a
        // preset wins; passing true includes inactive children.
        string[] known = { "Items/Item Grenade Explosive", "Items/Item Grenade Duct Taped", "Items/Item Mine Explosive" };
        foreach (var path in known)
        {
            var found = Resources.Load<GameObject>(path);
            var script = found != null ? found.GetComponentInChildren<ParticleScriptExplosion>(true) : null;
            if (script != null && script.explosionPreset != null)
            {
                return script.explosionPreset;
            }
        }

        // Fallback that loads every prefab under Items. It is reached only when no known path
        // works, and only until an explosion is cached.
        foreach (var item in Resources.LoadAll<GameObject>("Items"))
        {
            var script = item.GetComponentInChildren<ParticleScriptExplosion>(true);
            if (script != null && script.explosionPreset != null)
            {
                return script.explosionPreset;
            }
        }

        return null;
    }
}
