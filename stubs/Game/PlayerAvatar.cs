/*
 * Stand-in for the game's player avatar: its network view, health, revive effects, grabber and
 * tumble, the private state (local, spawned, disabled body, dead, death head, name), Revive, which
 * brings the body back with 1 health, and the chat lines it sends (kept in order).
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerReviveEffects playerReviveEffects;
    public PhysGrabber physGrabber;
    bool isLocal;
    bool spawned;
    bool isDisabled;
    bool deadSet;
    string playerName;
    PlayerDeathHead playerDeathHead;
    PlayerTumble tumble;

    // Driver: every chat line this avatar sent.
    public readonly List<string> chatSent = new();

    public void Revive(bool _revivedByTruck)
    {
        isDisabled = false;
        if (playerDeathHead != null) playerDeathHead.triggered = false;
        if (playerHealth != null) playerHealth.health = 1;
    }

    public void ChatMessageSend(string _message, string _target) => chatSent.Add(_message);
}
