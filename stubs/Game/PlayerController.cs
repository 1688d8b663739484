/*
 * Stand-in for the game's local player controller: the stamina refill values that the game reads
 * in Update.
 */
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    float sprintRechargeAmount = 2f;
    float sprintRechargeTime = 1f;

    void Update() { }
}
