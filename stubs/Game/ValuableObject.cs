/*
 * Stand-in for the game's valuable, the script on a spawned valuable: its dollar value when priced
 * and now, and whether it was priced yet.
 */
using UnityEngine;

public class ValuableObject : MonoBehaviour
{
    float dollarValueOriginal;
    float dollarValueCurrent;
    bool dollarValueSet;
}
