/*
 * Stand-in for the game's sound: Play plays it at a position.
 */
using UnityEngine;

public class Sound
{
    public void Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
    }
}
