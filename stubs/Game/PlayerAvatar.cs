/*
 * Stand-in for the game's player avatar: the local one as instance, its network view, health,
 * revive effects, grabber and tumble, the private state (local, spawned, disabled body, dead, level
 * intro and outro done, death head, name, Steam id), Revive, which brings the body back alive with
 * 1 health, Spawn, which places it, PlayerDeath, which disables it, and the chat lines it sends
 * (kept in order).
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerReviveEffects playerReviveEffects;
    public PhysGrabber physGrabber;
    bool isLocal;
    bool spawned;
    internal bool isDisabled;
    internal bool deadSet;
    bool levelAnimationCompleted;
    bool outroDone;
    string playerName;
    internal string steamID;
    PlayerDeathHead playerDeathHead;
    PlayerTumble tumble;

    // Driver: every chat line this avatar sent.
    public readonly List<string> chatSent = new();

    void Start() { }

    public void Revive(bool _revivedByTruck)
    {
        isDisabled = false;
        deadSet = false;
        if (playerDeathHead != null) playerDeathHead.triggered = false;
        if (playerHealth != null) playerHealth.health = 1;
    }

    public void Spawn(Vector3 position, Quaternion rotation, bool _fromRespawn)
    {
        transform.position = position;
        transform.rotation = rotation;
        spawned = true;
    }

    public void PlayerDeath(int enemyIndex)
    {
        deadSet = true;
        isDisabled = true;
    }

    public void ChatMessageSend(string _message, string _target) => chatSent.Add(_message);
}
