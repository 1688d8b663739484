/*
 * Stand-in for the game's grabbable physics object: its rigidbody.
 */
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
}
