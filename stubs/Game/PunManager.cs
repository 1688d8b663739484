/*
 * Stand-in for the game's network helper: naming an item gives the item behind the view its
 * instance name; the permanent player upgrades, by Steam id, counted in StatsManager (health
 * also gives 20 more health).
 */
using System.Collections.Generic;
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

    void Awake() => instance = this;

    // Counts the upgrade in StatsManager; returns the player's new count.
    int Upgrade(string upgrade, string _steamID, int value)
    {
        var counts = StatsManager.instance.playerUpgrades;
        if (!counts.ContainsKey(upgrade)) counts[upgrade] = new Dictionary<string, int>();
        return counts[upgrade][_steamID] = counts[upgrade].GetValueOrDefault(_steamID) + value;
    }

    public int UpgradePlayerHealth(string _steamID, int value)
    {
        StatsManager.instance.playerHealth[_steamID] = StatsManager.instance.playerHealth.GetValueOrDefault(_steamID) + 20 * value;
        return Upgrade("Health", _steamID, value);
    }
    public int UpgradePlayerEnergy(string _steamID, int value) => Upgrade("Energy", _steamID, value);
    public int UpgradePlayerExtraJump(string _steamID, int value) => Upgrade("ExtraJump", _steamID, value);
    public int UpgradePlayerSprintSpeed(string _steamID, int value) => Upgrade("SprintSpeed", _steamID, value);
    public int UpgradePlayerGrabStrength(string _steamID, int value) => Upgrade("GrabStrength", _steamID, value);
    public int UpgradePlayerThrowStrength(string _steamID, int value) => Upgrade("ThrowStrength", _steamID, value);
    public int UpgradePlayerGrabRange(string _steamID, int value) => Upgrade("GrabRange", _steamID, value);
    public int UpgradePlayerTumbleLaunch(string _steamID, int value) => Upgrade("TumbleLaunch", _steamID, value);

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
