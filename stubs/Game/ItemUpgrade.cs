/*
 * Stand-in for an upgrade item: using it up sets the private upgradeDone.
 */
using UnityEngine;

public class ItemUpgrade : MonoBehaviour
{
    bool upgradeDone;

    public void PlayerUpgrade() => upgradeDone = true;
}
