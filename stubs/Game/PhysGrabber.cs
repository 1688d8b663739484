/*
 * Stand-in for the local player's grabber: the private layer mask of its grab pass.
 */
using UnityEngine;

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    LayerMask mask = -1;

    void Awake() => instance = this;
}
