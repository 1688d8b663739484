/*
 * Stand-in for the game's arena platform, one floor ring: its renderer and its lights, found on
 * its own object and below it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ArenaPlatform : MonoBehaviour
{
    MeshRenderer meshRenderer;
    List<Light> lights = new();

    void Awake()
    {
        meshRenderer = GetComponent<MeshRenderer>();
        lights = GetComponentsInChildren<Light>().ToList();
    }
}
