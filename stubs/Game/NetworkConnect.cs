/*
 * Stand-in for the game's connection step: the moment the network service's master server is
 * reached, before the game room is created.
 */
using UnityEngine;

public class NetworkConnect : MonoBehaviour
{
    public void OnConnectedToMaster() { }
}
