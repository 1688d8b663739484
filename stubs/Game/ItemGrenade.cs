/*
 * Stand-in for the game's grenade: TickStart lights its fuse.
 */
using UnityEngine;

public class ItemGrenade : MonoBehaviour
{
    public void TickStart()
    {
    }
}
