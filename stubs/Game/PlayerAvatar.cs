/*
 * Stand-in for the game's player avatar: its network view, health and revive effects, the private
 * death state (disabled body, death head), and Revive, which brings the body back with 1 health.
 */
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerReviveEffects playerReviveEffects;
    bool isDisabled;
    PlayerDeathHead playerDeathHead;

    public void Revive(bool _revivedByTruck)
    {
        isDisabled = false;
        if (playerDeathHead != null) playerDeathHead.triggered = false;
        if (playerHealth != null) playerHealth.health = 1;
    }
}
