/*
 * Wraps Photon's RaiseEvent for this pack's events. Every send goes through Send, which puts Tag
 * in front of the caller's data and always uses reliable delivery. Receivers pass incoming events
 * to Read, which returns the data without the tag, or null if the tag is missing. FromHost lets
 * handlers accept only events sent by the master client.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace Landafen.HandsOffMyLoot;

/// <summary>
/// The pack's own network events. They use event codes of their own (186-191) and carry a
/// leading tag, so payloads from anywhere else are ignored.
/// </summary>
internal static class Net
{
    /// <summary>
    /// Sent as element 0 of every payload and checked by Read.
    /// </summary>
    internal const string Tag = "HandsOffMyLoot";

    internal const byte RespawnRequest = 186;
    internal const byte RespawnStart = 187;
    internal const byte RespawnFinish = 188;
    internal const byte RespawnDenied = 189;
    internal const byte OwnerSet = 190;
    internal const byte OwnerCleared = 191;

    internal static void ToHost(byte code, params object[] data)
    {
        Send(code, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, data);
    }

    internal static void ToAll(byte code, params object[] data)
    {
        Send(code, new RaiseEventOptions { Receivers = ReceiverGroup.All }, data);
    }

    internal static void ToOthers(byte code, params object[] data)
    {
        Send(code, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, data);
    }

    internal static void ToPlayer(int actorNumber, byte code, params object[] data)
    {
        // Sends to one actor number only, whatever its role.
        Send(code, new RaiseEventOptions { TargetActors = new[] { actorNumber } }, data);
    }

    internal static void Send(byte code, RaiseEventOptions options, object[] data)
    {
        // The data is placed after the tag. For example, ToAll(OwnerSet, 5, "x") sends
        // ["HandsOffMyLoot", 5, "x"].
        var message = new object[data.Length + 1];
        message[0] = Tag;
        data.CopyTo(message, 1);
        // these are rare and important, so it's the reliable channel, not the fast one
        PhotonNetwork.RaiseEvent(code, message, options, SendOptions.SendReliable);
    }

    internal static object[] Read(EventData photonEvent)
    {
        var content = photonEvent.CustomData as object[];
        // Returns null when the data isn't an object array, is empty or doesn't start with Tag, so
        // callers must check for null.
        if (content is null || content.Length == 0 || content[0] as string != Tag)
            return null;

        // A message holding only the tag gives an empty array, not null.
        var data = new object[content.Length - 1];
        System.Array.Copy(content, 1, data, 0, data.Length);
        return data;
    }

    internal static bool FromHost(EventData photonEvent)
    {
        // False when no master client is known.
        return PhotonNetwork.MasterClient != null && photonEvent.Sender == PhotonNetwork.MasterClient.ActorNumber;
    }
}
