/*
 * Stand-in for the game's grabbable physics object: its rigidbody and what kind of thing it is.
 */
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    bool isCart;
    bool isEnemy;
    bool isPlayer;
}
