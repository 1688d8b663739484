/*
 * Stand-in for the game's cart: whether it is the small cart, the small cart's bumper hurt
 * collider, and the list of grabbable objects lying in it.
 */
using System.Collections.Generic;
using UnityEngine;

public class PhysGrabCart : MonoBehaviour
{
    public bool isSmallCart;
    public GameObject smallCartHurtCollider;
    List<PhysGrabObject> itemsInCart = new();

    void Start() { }
}
