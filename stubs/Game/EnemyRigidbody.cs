/*
 * Stand-in for the game's enemy rigidbody wrapper: the enemy it belongs to and its private
 * rigidbody.
 */
using UnityEngine;

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    Rigidbody rb;
}
