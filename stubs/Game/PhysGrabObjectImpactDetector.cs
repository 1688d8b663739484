/*
 * Stand-in for the game's impact detector on physics objects: while it touches an enemy, the
 * game's impact damage hurts that enemy by the impact speed.
 */
using UnityEngine;

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public void OnCollisionStay(Collision collision)
    {
        var health = collision.collider.GetComponentInParent<EnemyHealth>();
        if (health != null)
            health.Hurt(Mathf.RoundToInt(collision.relativeVelocity.magnitude), -collision.relativeVelocity.normalized);
    }
}
