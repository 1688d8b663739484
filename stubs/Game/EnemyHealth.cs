/*
 * Stand-in for the game's enemy health: Hurt lowers health, and the enemy is dead at zero.
 */
using UnityEngine;

public class EnemyHealth : MonoBehaviour
{
    public int health;
    bool dead;

    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        health -= _damage;
        if (health <= 0) dead = true;
    }
}
