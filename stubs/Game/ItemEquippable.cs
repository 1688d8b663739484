/*
 * Stand-in for an item that can sit in an inventory slot: the private isEquipped, and
 * RequestEquip, which puts it in one.
 */
using UnityEngine;

public class ItemEquippable : MonoBehaviour
{
    bool isEquipped;

    public void RequestEquip(int spot, int requestingPlayerId) => isEquipped = true;
}
