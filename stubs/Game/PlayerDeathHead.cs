/*
 * Stand-in for the game's head that a dead player leaves behind: its physics object and whether it
 * has been triggered (the player is dead), both private in the game, and the avatar it belongs to.
 */
using UnityEngine;

public class PlayerDeathHead : MonoBehaviour
{
    PhysGrabObject physGrabObject;
    internal bool triggered;
    public PlayerAvatar playerAvatar;
}
