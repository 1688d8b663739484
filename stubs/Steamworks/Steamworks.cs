/*
 * Stand-in for the Steam library (Steamworks, Steamworks.Data): the signed-in user's SteamId, and
 * lobbies that keep their member limit and owner per lobby id. The driver (StandIn.Steam) signs a
 * user in or out and creates lobbies.
 */
using System.Collections.Generic;
using Steamworks;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public bool IsValid => Value != 0;
        public static implicit operator SteamId(ulong value) => new() { Value = value };
    }

    public static class SteamClient
    {
        public static bool IsValid => SteamId.IsValid;
        public static SteamId SteamId { get; internal set; }
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        internal static readonly Dictionary<ulong, (ulong owner, int maxMembers)> lobbies = new();

        internal Lobby(SteamId id) => Id = id;

        public SteamId Id { get; }

        public int MaxMembers
        {
            get => lobbies.TryGetValue(Id.Value, out var l) ? l.maxMembers : 0;
            set { if (lobbies.TryGetValue(Id.Value, out var l)) lobbies[Id.Value] = (l.owner, value); }
        }

        public bool IsOwnedBy(SteamId k) => lobbies.TryGetValue(Id.Value, out var l) && l.owner == k.Value;
    }
}

namespace StandIn
{
    /// <summary>The driver's side of Steam: the signed-in user and the lobbies.</summary>
    public static class Steam
    {
        static ulong nextLobbyId = 1000;

        // 0 signs the user out.
        public static void SignIn(ulong steamId) => SteamClient.SteamId = steamId;

        public static Lobby CreateLobby(SteamId owner, int maxMembers)
        {
            var lobby = new Lobby(++nextLobbyId);
            Lobby.lobbies[lobby.Id.Value] = (owner.Value, maxMembers);
            return lobby;
        }
    }
}
