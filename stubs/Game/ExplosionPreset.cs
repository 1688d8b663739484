/*
 * Stand-in for the game's explosion preset: the settings asset an explosion plays from.
 */
using UnityEngine;

public class ExplosionPreset : ScriptableObject { }
