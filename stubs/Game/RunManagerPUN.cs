/*
 * Stand-in for the network side of the game's run manager: the view the run's calls go through.
 */
using Photon.Pun;
using UnityEngine;

public class RunManagerPUN : MonoBehaviour
{
    PhotonView photonView;

    void Awake() => photonView = GetComponent<PhotonView>();
}
