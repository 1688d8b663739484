/*
 * Stand-in for an item that can sit in an inventory slot: the private isEquipped.
 */
using UnityEngine;

public class ItemEquippable : MonoBehaviour
{
    bool isEquipped;
}
