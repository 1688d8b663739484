/*
 * Stand-in for the game's local player controller: the stamina refill values that the game reads
 * in Update, and the local player's avatar.
 */
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    float sprintRechargeAmount = 2f;
    float sprintRechargeTime = 1f;

    void Awake() => instance = this;

    void Update() { }
}
