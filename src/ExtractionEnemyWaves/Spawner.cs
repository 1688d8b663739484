/*
 * Spawns a wave of enemies as a coroutine. After a configured delay it picks enemy types at random
 * from the current level's own enemy list and places each one at a point chosen by PickSpawnPoint,
 * away from active players. Both methods read private game fields through Harmony field
 * references. A missing spawn point ends the wave early, while a failed spawn only skips that one
 * enemy.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace Landafen.ExtractionEnemyWaves;

internal static class Spawner
{
    private static readonly AccessTools.FieldRef<EnemyDirector, List<EnemySetup>> LevelEnemies = AccessTools.FieldRefAccess<EnemyDirector, List<EnemySetup>>("enemyList");

    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsDisabled = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");

    public static IEnumerator SpawnWave(int count)
    {
        yield return new WaitForSeconds(Plugin.Delay.Value);
        // The level and director are checked after the wait because the run may have left the
        // level during the delay.
        if (!SemiFunc.RunIsLevel() || EnemyDirector.instance == null)
        {
            yield break;
        }

        // Null entries are dropped so every later pick is a usable setup, and a missing list
        // counts as empty.
        List<EnemySetup> pool = (LevelEnemies(EnemyDirector.instance) ?? new List<EnemySetup>()).Where(s => s != null).ToList();
        if (pool.Count == 0)
        {
            Plugin.Log.LogWarning("This level has no enemy list to pick from; no wave spawned.");
            yield break;
        }

        for (int i = 0; i < count; i++)
        {
            LevelPoint spawnPoint = PickSpawnPoint();
            if (spawnPoint == null)
            {
                Plugin.Log.LogWarning("No spawn point far enough from players; wave cut short.");
                yield break;
            }

            // Integer Random.Range excludes its upper bound, so with 4 setups the index is 0 to 3.
            EnemySetup chosen = pool[Random.Range(0, pool.Count)];
            try
            {
                Enemies.SpawnEnemy(chosen, spawnPoint.transform.position, Quaternion.identity, false);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Couldn't spawn " + chosen.name + ": " + e.Message);
            }

            // Spacing the spawns spreads them over time, so a wave of 5 takes about 2 seconds
            // after the delay.
            yield return new WaitForSeconds(0.4f);
        }
    }

    private static LevelPoint PickSpawnPoint()
    {
        List<Vector3> players = GameDirector.instance != null
            ? GameDirector.instance.PlayerList.Where(p => p != null && !IsDisabled(p)).Select(p => p.transform.position).ToList()
            : new List<Vector3>();
        float min = Plugin.MinDistance.Value;
        // With no active players, All is true for every point, so any non-truck point qualifies.
        List<LevelPoint> farPoints = (SemiFunc.LevelPointsGetAll() ?? new List<LevelPoint>()).Where(p => p != null && !p.Truck && players.All(pos => Vector3.Distance(pos, p.transform.position) >= min)).ToList();
        if (farPoints.Count > 0)
        {
            return farPoints[Random.Range(0, farPoints.Count)];
        }

        // The fallback measures only from the first active player and passes half the minimum, so
        // a minimum of 20 asks for 10.
        return players.Count == 0 ? null : SemiFunc.LevelPointGetFurthestFromPlayer(players[0], min * 0.5f);
    }
}
