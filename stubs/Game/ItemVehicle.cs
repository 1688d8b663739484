/*
 * Stand-in for the game's vehicle item: its three bumper hurt colliders.
 */
using UnityEngine;

public class ItemVehicle : MonoBehaviour
{
    public HurtCollider hurtColliderSmall;
    public HurtCollider hurtColliderMedium;
    public HurtCollider hurtColliderBig;

    void Start() { }
}
