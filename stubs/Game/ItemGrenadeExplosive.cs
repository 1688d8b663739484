/*
 * Stand-in for the game's explosive grenade part.
 */
using UnityEngine;

public class ItemGrenadeExplosive : MonoBehaviour
{
}
