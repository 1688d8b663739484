/*
 * Stand-in for the game's player tumble (the ragdoll state a player is knocked into): its owner,
 * its rigidbody, whether it is tumbling or held open, and the force, torque, stun time, hold time and gravity
 * change last put on it.
 */
using UnityEngine;

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    Rigidbody rb;
    bool isTumbling;

    public bool tumbleOverride;
    public float tumbleOverrideTimer;
    public Vector3 tumbleForce;
    public Vector3 tumbleTorque;
    public float tumbleStunTimer;
    public float customGravityDisabledTimer;

    public void TumbleRequest(bool _isTumbling, bool _playerInput) => isTumbling = _isTumbling;

    public void TumbleSet(bool _isTumbling, bool _playerInput) => isTumbling = _isTumbling;

    public void TumbleOverride(bool _active) => tumbleOverride = _active;

    public void TumbleOverrideTime(float _time) => tumbleOverrideTimer = _time;

    public void TumbleForce(Vector3 _force) => tumbleForce += _force;

    public void TumbleTorque(Vector3 _torque) => tumbleTorque += _torque;

    public void TumbleStunTime(float _time) => tumbleStunTimer = _time;

    public void DisableCustomGravity(float _time) => customGravityDisabledTimer = _time;
}
