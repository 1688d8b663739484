/*
 * Stand-in for the game's valuable, the script on a spawned valuable: its dollar value when priced
 * and now, whether it was priced yet, its set dollar value and its physics preset.
 */
using UnityEngine;

public class ValuableObject : MonoBehaviour
{
    float dollarValueOriginal;
    float dollarValueCurrent;
    bool dollarValueSet;
    int dollarValueOverride;
    PhysAttribute physAttributePreset;
}
