/*
 * Stand-in for the game's local player controller: the stamina refill values that the game reads
 * in Update, the local player's avatar, jump force and extra jumps, stamina, a speed override, and
 * the effects other objects put on the player (anti-gravity, a push, disabled input, kinematic body),
 * each kept as the value it was given, and its rigidbody.
 */
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    float sprintRechargeAmount = 2f;
    float sprintRechargeTime = 1f;

    public float JumpForce = 17f;
    int JumpExtra;
    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;

    // What the last calls left on the player, for the tests to read.
    public float overrideSpeedMultiplier = 1f;
    public float overrideSpeedTimer;
    public float antiGravityTimer;
    public Vector3 moveForce;
    public float inputDisableTimer;
    public float kinematicTimer;

    void Awake() => instance = this;

    void Update() { }

    public void OverrideSpeed(float _speedMulti, float _time, float _lerpTime)
    {
        overrideSpeedMultiplier = _speedMulti;
        overrideSpeedTimer = _time;
    }

    public void AntiGravity(float _time) => antiGravityTimer = _time;

    public void MoveForce(Vector3 _force) => moveForce += _force;

    public void InputDisable(float _time) => inputDisableTimer = _time;

    public void Kinematic(float _time) => kinematicTimer = _time;
}
