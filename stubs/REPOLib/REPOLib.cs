/*
 * Stand-in for the content library (REPOLib). The modules import its namespace REPOLib.Modules;
 * the registries that they call are added here as the modules come into the build.
 */
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Items
    {
        // The prefab is spawnable as "Items/<prefab name>" and its item is sold in the shop.
        public static void RegisterItem(ItemAttributes itemAttributes) =>
            StandIn.Game.AddItem("Items/" + itemAttributes.gameObject.name, itemAttributes.gameObject);
    }

    public static class Enemies
    {
        // Puts one enemy of the kind in the level at the position; a despawned one waits inactive.
        // Bad input is logged, not thrown.
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = true)
        {
            if (enemySetup == null) { Debug.LogError("SpawnEnemy: no enemy setup"); return null; }
            var go = new GameObject(enemySetup.name);
            go.transform.SetPositionAndRotation(position, rotation);
            var enemy = go.AddComponent<EnemyParent>();
            go.SetActive(!spawnDespawned);
            return new List<EnemyParent> { enemy };
        }
    }
}
