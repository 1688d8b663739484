/*
 * Stand-in for the game's helper functions: multiplayer means being in a room; the host is the
 * master client, or the only player outside a room; whether the run is in a level is the driver's
 * StandIn.Run.InLevel.
 */
using Photon.Pun;

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => StandIn.Run.InLevel;
}

namespace StandIn
{
    /// <summary>The driver's side of the run: whether it is in a level (not a lobby, shop or menu).</summary>
    public static class Run
    {
        public static bool InLevel;
    }
}
