/*
 * Stand-in for the game's network helper: naming an item gives the item behind the view its
 * instance name; the permanent player upgrades, by Steam id.
 */
using Photon.Pun;
using UnityEngine;

public class PunManager : MonoBehaviour
{
    public static PunManager instance;

    public void SetItemNameLOGIC(string _name, int photonViewID)
    {
        var view = PhotonView.Find(photonViewID);
        var item = view == null ? null : view.GetComponent<ItemAttributes>();
        if (item != null) item.instanceName = _name;
    }

    public void UpgradePlayerHealth(string _steamID, int value) { }
    public void UpgradePlayerEnergy(string _steamID, int value) { }
    public void UpgradePlayerExtraJump(string _steamID, int value) { }
    public void UpgradePlayerSprintSpeed(string _steamID, int value) { }
    public void UpgradePlayerGrabStrength(string _steamID, int value) { }
    public void UpgradePlayerThrowStrength(string _steamID, int value) { }
    public void UpgradePlayerGrabRange(string _steamID, int value) { }
    public void UpgradePlayerTumbleLaunch(string _steamID, int value) { }
}
