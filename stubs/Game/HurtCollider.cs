/*
 * Stand-in for the game's hurt collider: the damage, hit force and hit torque it deals to enemies.
 */
using UnityEngine;

public class HurtCollider : MonoBehaviour
{
    public int enemyDamage;
    public float enemyHitForce;
    public float enemyHitTorque;
}
