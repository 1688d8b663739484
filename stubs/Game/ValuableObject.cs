/*
 * Stand-in for the game's valuable: the script on a spawned valuable.
 */
using UnityEngine;

public class ValuableObject : MonoBehaviour
{
}
