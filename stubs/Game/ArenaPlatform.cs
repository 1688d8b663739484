/*
 * Stand-in for the game's arena platform, one floor ring: its renderer and its lights.
 */
using System.Collections.Generic;
using UnityEngine;

public class ArenaPlatform : MonoBehaviour
{
    MeshRenderer meshRenderer;
    List<Light> lights = new();
}
