/*
 * Stand-in for the game's enemy: its private links to its health, rigidbody wrapper and stunned
 * state (health and rigidbody found among its children when it wakes), whether it has that state,
 * and the transform at its centre.
 */
using UnityEngine;

public class Enemy : MonoBehaviour
{
    EnemyHealth Health;
    EnemyRigidbody Rigidbody;
    EnemyStateStunned StateStunned;
    bool HasStateStunned;

    public Transform CenterTransform;

    void Awake()
    {
        Health = GetComponentInChildren<EnemyHealth>();
        Rigidbody = GetComponentInChildren<EnemyRigidbody>();
    }
}
