/*
 * Stand-in for the game's player spawn point; debug ones are for testing.
 */
using UnityEngine;

public class SpawnPoint : MonoBehaviour
{
    public bool debug;
}
