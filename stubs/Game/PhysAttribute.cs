/*
 * Stand-in for a physics preset asset: the mass it gives an object.
 */
using UnityEngine;

public class PhysAttribute : ScriptableObject
{
    public float mass;
}
