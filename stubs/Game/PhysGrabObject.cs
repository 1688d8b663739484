/*
 * Stand-in for the game's grabbable physics object: its centre and rigidbody, a teleport, the
 * timed overrides (each holds its value and counts down), the grab RPCs (a started grab adds the
 * player to those grabbing; an announced one makes them the private last holder), and what kind
 * of thing it is.
 */
using System.Collections.Generic;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public readonly List<PlayerAvatar> playerGrabbing = new();
    PlayerAvatar lastPlayerGrabbing;
    bool isCart;
    bool isEnemy;
    bool isPlayer;
    public float zeroGravityTimer, grabDisableTimer, indestructibleTimer, dragTimer, angularDragTimer;
    public float dragOverride, angularDragOverride;

    public Vector3 centerPoint => transform.position;

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
    }

    public void OverrideZeroGravity(float time) => zeroGravityTimer = time;
    public void OverrideGrabDisable(float time) => grabDisableTimer = time;
    public void OverrideIndestructible(float time) => indestructibleTimer = time;
    public void OverrideDrag(float value, float time) { dragOverride = value; dragTimer = time; }
    public void OverrideAngularDrag(float value, float time) { angularDragOverride = value; angularDragTimer = time; }

    public void GrabStartedRPC(int playerPhotonID) => playerGrabbing.Add(SemiFunc.PlayerAvatarGetFromPhotonID(playerPhotonID));

    public void GrabPlayerAddRPC(int photonViewID) => lastPlayerGrabbing = SemiFunc.PlayerAvatarGetFromPhotonID(photonViewID);

    void Update()
    {
        float dt = Time.deltaTime;
        zeroGravityTimer -= dt; grabDisableTimer -= dt; indestructibleTimer -= dt; dragTimer -= dt; angularDragTimer -= dt;
    }
}
