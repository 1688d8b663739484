/*
 * Stand-in for a door's hinge: its photon view and the RPC that breaks it on every client.
 */
using Photon.Pun;
using UnityEngine;

public class PhysGrabHinge : MonoBehaviour
{
    PhotonView photon;

    public void HingeBreakRPC() { }
}
