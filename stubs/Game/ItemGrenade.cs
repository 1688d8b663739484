/*
 * Stand-in for the game's grenade: TickStart lights its fuse.
 */
using UnityEngine;

public class ItemGrenade : MonoBehaviour
{
    public bool isActive;

    public void TickStart() => isActive = true;
}
