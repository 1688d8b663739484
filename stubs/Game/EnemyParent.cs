/*
 * Stand-in for a spawned enemy's root in the level; the content library's SpawnEnemy makes one.
 */
using UnityEngine;

public class EnemyParent : MonoBehaviour { }
