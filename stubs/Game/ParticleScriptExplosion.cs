/*
 * Stand-in for the game's explosion spawner: its preset, its effect prefab, and Spawn, which keeps
 * every blast it sets off with where, how big and how much damage.
 */
using System.Collections.Generic;
using UnityEngine;

public class ParticleScriptExplosion : MonoBehaviour
{
    public ExplosionPreset explosionPreset;
    GameObject explosionPrefab;
    public readonly List<(Vector3 position, float size, int damage, int enemyDamage)> spawned = new();

    public void Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMultiplier = 1f,
        bool onlyParticleEffect = false, bool disableSound = false, float shakeDistance = 1f, float shakeStrength = 1f)
    {
        spawned.Add((position, size, damage, enemyDamage));
    }
}
