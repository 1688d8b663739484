/*
 * Stand-in for the game's enemy stunned state: Set keeps how long the enemy stays down.
 */
using UnityEngine;

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;

    public void Set(float time)
    {
        stunTimer = time;
    }
}
