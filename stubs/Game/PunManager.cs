/*
 * Stand-in for the game's network helper: naming an item gives the item behind the view its
 * instance name.
 */
using Photon.Pun;
using UnityEngine;

public class PunManager : MonoBehaviour
{
    public void SetItemNameLOGIC(string _name, int photonViewID)
    {
        var view = PhotonView.Find(photonViewID);
        var item = view == null ? null : view.GetComponent<ItemAttributes>();
        if (item != null) item.instanceName = _name;
    }
}
