/*
 * Stand-in for the game's cart: whether it is the small cart, and the small cart's bumper hurt
 * collider.
 */
using UnityEngine;

public class PhysGrabCart : MonoBehaviour
{
    public bool isSmallCart;
    public GameObject smallCartHurtCollider;

    void Start() { }
}
