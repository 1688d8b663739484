/*
 * Stand-in for an item's use switch: a press passes the toggle on to be applied, which sets the
 * state and the player who pressed.
 */
using UnityEngine;

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public int playerTogglePhotonID;

    public void ToggleItem(bool toggle, int player) => ToggleItemLogic(toggle, player);

    public void ToggleItemLogic(bool toggle, int player)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
    }
}
