/*
 * Stand-in for an enemy kind that the level can spawn; named by its asset name.
 */
using UnityEngine;

public class EnemySetup : ScriptableObject { }
