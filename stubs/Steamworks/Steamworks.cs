// Stand-in for Steam (Facepunch.Steamworks and its Netcode transport), which can't be had here:
// lobby join and leave events, a connection's Steam identity and the transport's connected
// clients. Only the members that the plugin calls, and MemberJoined/MemberLeft to stand for Steam.
using System;
using System.Collections.Generic;
using Steamworks.Data;
using Unity.Netcode;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
    }

    public struct Friend
    {
        public SteamId Id;

        public Friend(ulong id) => Id = new SteamId { Value = id };
    }

    public static class SteamMatchmaking
    {
        public static event Action<Lobby, Friend> OnLobbyMemberJoined;
        public static event Action<Lobby, Friend> OnLobbyMemberLeave;

        public static void MemberJoined(Lobby lobby, Friend friend) => OnLobbyMemberJoined?.Invoke(lobby, friend);
        public static void MemberLeft(Lobby lobby, Friend friend) => OnLobbyMemberLeave?.Invoke(lobby, friend);
    }

    public class ISteamNetworkingSockets
    {
        // A connection knows the Steam account at its other end.
        public bool GetConnectionInfo(Connection connection, ref ConnectionInfo info)
        {
            info.identity = new NetIdentity { SteamId = new SteamId { Value = connection.SteamId } };
            return connection.Id != 0;
        }
    }

    public static class SteamNetworkingSockets
    {
        public static readonly ISteamNetworkingSockets Internal = new();
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
    }

    public struct Connection
    {
        public uint Id;
        public ulong SteamId;
    }

    public struct NetIdentity
    {
        public SteamId SteamId;
        public bool IsSteamId => SteamId.Value != 0;
    }

    public struct ConnectionInfo
    {
        public NetIdentity identity;
    }
}

namespace Netcode.Transports.Facepunch
{
    public class FacepunchTransport : NetworkTransport
    {
        public class Client
        {
            public Connection connection;
        }

        // By transport id.
        public readonly Dictionary<ulong, Client> connectedClients = new();
    }
}
