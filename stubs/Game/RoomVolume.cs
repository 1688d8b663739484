/*
 * Stand-in for a room's volume, whose box colliders mark the space of the room; Extraction flags
 * the volumes of extraction zones.
 */
using UnityEngine;

public class RoomVolume : MonoBehaviour
{
    public bool Extraction;
}
