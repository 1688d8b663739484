/*
 * Stand-in for the game's head that a dead player leaves behind (a type that is looked for only).
 */
using UnityEngine;

public class PlayerDeathHead : MonoBehaviour
{
}
