/*
 * Stand-in for the game's network manager: DestroyRunObjects destroys the objects the run
 * created over the network, except those kept across the scene reset.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;

    void Awake() => instance = this;

    public void DestroyRunObjects()
    {
        foreach (var view in PhotonNetwork.PhotonViewCollection.ToList())
            if (view != null && view.isRuntimeInstantiated && !view.PersistAcrossSceneReset) PhotonNetwork.Destroy(view.gameObject);
    }
}
