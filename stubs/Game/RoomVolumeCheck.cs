/*
 * Stand-in for the check that tells which room an object is in; only its presence is read.
 */
using UnityEngine;

public class RoomVolumeCheck : MonoBehaviour { }
