/*
 * The arena modes' network messages, all on one Photon event code. Send wraps a kind and its
 * arguments and sends them reliably to everyone, the sender included; OnEvent takes them only
 * from the master client and hands the arguments, as sent, to the handler for the kind.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace Landafen.ArenaModes;

internal static class Net
{
    /// <summary>
    /// Not used by any other module (173-175 and 186-193 are taken).
    /// </summary>
    internal const byte Code = 176;

    /// <summary>
    /// Sends [kind, args]; for example Send("potato", 2, 5000, 7) sends ["potato", [2, 5000, 7]].
    /// </summary>
    internal static void Send(string kind, params object[] args)
    {
        PhotonNetwork.RaiseEvent(Code, new object[] { kind, args },
            new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
    }

    internal static void OnEvent(EventData photonEvent)
    {
        if (photonEvent.Code != Code) return;
        // Every message comes from the host; anything else is dropped, as is a malformed one.
        if (PhotonNetwork.MasterClient == null || photonEvent.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
        if (photonEvent.CustomData is not object[] { Length: 2 } data || data[0] is not string kind ||
            data[1] is not object[] args) return;
        switch (kind)
        {
            case "mode": Modes.OnMode(args); break;
            case "color": ColorDrop.OnRound(args); break;
            case "potato": HotPotato.OnPotato(args); break;
            case "boom": HotPotato.OnBoom(args); break;
            case "win": Intermission.OnWin(args); break;
        }
    }
}
