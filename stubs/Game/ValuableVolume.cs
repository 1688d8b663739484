/*
 * Stand-in for the game's valuable spawn spot: the level piece it lies in, and (for the driver) the
 * size list of the director it belongs to.
 */
using UnityEngine;

public class ValuableVolume : MonoBehaviour
{
    public Module Module;
    public int size;
}
