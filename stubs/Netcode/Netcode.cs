// Stand-in for Unity Netcode for GameObjects (Unity.Netcode), which can't be had here. The host's
// side only: a client's batch packet goes DataEventHandler -> HandleMessage -> the message's
// handler, and an RPC finds its generated handler in NetworkBehaviour.__rpc_func_table. The wire
// format of a message body is this stand-in's own. Only the members that the plugin and the game
// stand-in call, and StartHost/Connect to stand for the transport.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; set; }

        public bool IsServer { get; set; }
        public bool IsHost { get; set; }
        public ulong LocalClientId { get; set; }
        public NetworkConfig NetworkConfig { get; } = new();
        public NetworkConnectionManager ConnectionManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new();
        public DeferredMessageManager DeferredMessageManager { get; } = new();
        public Dictionary<ulong, NetworkClient> ConnectedClients => ConnectionManager.ConnectedClients;
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved, CreatePlayerObject, Pending;
            public string Reason;
        }

        void Awake() => Singleton = this;

        // The host is client 0.
        public void StartHost()
        {
            IsServer = IsHost = true;
            LocalClientId = 0;
            ConnectionManager = new NetworkConnectionManager(this);
            ConnectedClients[0] = new NetworkClient { IsServer = true };
        }

        public void DisconnectClient(ulong clientId) => ConnectionManager.OnClientDisconnectFromServer(clientId);
    }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public bool ConnectionApproval = true;
    }

    public abstract class NetworkTransport : MonoBehaviour
    {
    }

    public class NetworkClient
    {
        public bool IsServer;
    }

    public class PendingClient
    {
        public enum State { PendingConnection, PendingApproval }

        public State ConnectionState;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
    }

    public class NetworkConnectionManager
    {
        public readonly NetworkManager NetworkManager;
        public readonly NetworkClient LocalClient;
        public readonly NetworkMessageManager MessageManager;
        public readonly Dictionary<ulong, ulong> TransportIdToClientIdMap = new();
        public readonly Dictionary<ulong, ulong> ClientIdToTransportIdMap = new();
        public readonly Dictionary<ulong, PendingClient> PendingClients = new();
        public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new();
        static ulong nextClientId = 1;

        public NetworkConnectionManager(NetworkManager manager)
        {
            NetworkManager = manager;
            LocalClient = new NetworkClient { IsServer = manager.IsServer };
            MessageManager = new NetworkMessageManager(manager);
        }

        public ulong ClientIdToTransportId(ulong clientId) => ClientIdToTransportIdMap[clientId];

        // The transport's connect event: the client waits for its connection request.
        public ulong Connect(ulong transportId)
        {
            var clientId = nextClientId++;
            TransportIdToClientIdMap[transportId] = clientId;
            ClientIdToTransportIdMap[clientId] = transportId;
            PendingClients[clientId] = new PendingClient();
            return clientId;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void DataEventHandler(ulong transportId, ref ArraySegment<byte> payload, float receiveTime)
        {
            if (TransportIdToClientIdMap.TryGetValue(transportId, out var clientId))
                MessageManager.HandleIncomingData(clientId, payload, receiveTime);
        }

        // The transport's data event.
        public void Receive(ulong transportId, ArraySegment<byte> payload) =>
            DataEventHandler(transportId, ref payload, Time.realtimeSinceStartup);

        internal void HandleConnectionRequest(ulong clientId, byte[] payload)
        {
            if (!PendingClients.TryGetValue(clientId, out var pending)) return;
            pending.ConnectionState = PendingClient.State.PendingApproval;
            var response = new NetworkManager.ConnectionApprovalResponse { Approved = true };
            NetworkManager.ConnectionApprovalCallback?.Invoke(
                new NetworkManager.ConnectionApprovalRequest { Payload = payload, ClientNetworkId = clientId }, response);
            if (!response.Approved)
            {
                Debug.Log($"[Netcode] client {clientId} refused: {response.Reason}");
                OnClientDisconnectFromServer(clientId);
                return;
            }
            PendingClients.Remove(clientId);
            ConnectedClients[clientId] = new NetworkClient();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void OnClientDisconnectFromServer(ulong clientId)
        {
            PendingClients.Remove(clientId);
            ConnectedClients.Remove(clientId);
            if (ClientIdToTransportIdMap.Remove(clientId, out var transportId))
                TransportIdToClientIdMap.Remove(transportId);
        }
    }

    public struct NetworkMessageHeader
    {
        public uint MessageType;
        public uint MessageSize;
    }

    public struct NetworkContext
    {
        public object SystemOwner;
        public ulong SenderId;
        public float Timestamp;
    }

    public class NetworkMessageManager
    {
        public object m_Owner;
        public readonly Dictionary<Type, uint> m_MessageTypes = new();
        public readonly Type[] m_ReverseTypeMap =
        {
            typeof(AnticipationCounterSyncPongMessage), typeof(ChangeOwnershipMessage), typeof(ClientConnectedMessage),
            typeof(ClientDisconnectedMessage), typeof(ClientRpcMessage), typeof(ConnectionApprovedMessage),
            typeof(ConnectionRequestMessage), typeof(CreateObjectMessage), typeof(DestroyObjectMessage),
            typeof(DisconnectReasonMessage), typeof(ParentSyncMessage), typeof(ProxyMessage), typeof(RpcMessage),
            typeof(SceneEventMessage), typeof(ServerLogMessage), typeof(ServerRpcMessage), typeof(TimeSyncMessage)
        };

        public NetworkMessageManager(object owner)
        {
            m_Owner = owner;
            for (uint i = 0; i < m_ReverseTypeMap.Length; i++) m_MessageTypes[m_ReverseTypeMap[i]] = i;
        }

        public uint GetMessageType(Type t) => m_MessageTypes[t];

        // A batch: magic, message count, length and hash in 16 bytes, then each message's packed
        // type and length followed by its body.
        internal void HandleIncomingData(ulong clientId, ArraySegment<byte> data, float receiveTime)
        {
            var bytes = data.AsSpan();
            int count = BitConverter.ToUInt16(bytes[2..]), pos = 16;
            for (var i = 0; i < count; i++)
            {
                var header = new NetworkMessageHeader { MessageType = ReadPacked(bytes, ref pos), MessageSize = ReadPacked(bytes, ref pos) };
                var reader = new FastBufferReader(new ArraySegment<byte>(data.Array, data.Offset + pos, (int)header.MessageSize));
                pos += (int)header.MessageSize;
                try
                {
                    HandleMessage(header, reader, clientId, receiveTime, 2);
                }
                catch (Exception ex)
                {
                    Debug.Log($"[Netcode] message from client {clientId} failed: {ex.GetBaseException().Message}");
                }
            }
        }

        static uint ReadPacked(ReadOnlySpan<byte> p, ref int pos)
        {
            int size = p[pos] & 7;
            uint value = 0;
            if (size == 5) value = BitConverter.ToUInt32(p[(pos + 1)..]);
            else
            {
                for (var i = 0; i < size; i++) value |= (uint)p[pos + i] << (8 * i);
                value >>= 3;
            }
            pos += size;
            return value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void HandleMessage(in NetworkMessageHeader header, FastBufferReader reader, ulong senderId, float timestamp,
            int serializedHeaderSize)
        {
            var manager = (NetworkManager)m_Owner;
            var context = new NetworkContext { SystemOwner = manager, SenderId = senderId, Timestamp = timestamp };
            var type = m_ReverseTypeMap[header.MessageType];
            if (type == typeof(ConnectionRequestMessage))
                manager.ConnectionManager.HandleConnectionRequest(senderId, ConnectionRequestMessage.ReadPayload(reader));
            else if (type == typeof(ServerRpcMessage) || type == typeof(RpcMessage))
            {
                var message = RpcMessage.Read(reader, senderId);
                var rpcParams = new __RpcParams { Server = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = senderId } } };
                RpcMessageHelpers.Handle(ref context, ref message.Metadata, ref message.ReadBuffer, ref rpcParams);
            }
            else if (type == typeof(ProxyMessage))
            {
                reader.ReadValueSafe(out ulong[] targets);
                var proxy = new ProxyMessage { TargetClientIds = targets };
                reader.ReadValueSafe(out ulong sender);
                proxy.WrappedMessage = RpcMessage.Read(reader, sender);
                proxy.Handle(ref context);
            }
        }
    }

    public interface IDeferredNetworkMessageManager
    {
        enum TriggerType { OnSpawn }
    }

    // Messages for objects not spawned yet wait here for their trigger.
    public class DeferredMessageManager : IDeferredNetworkMessageManager
    {
        public readonly List<(ulong Key, ulong SenderId)> Deferred = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void DeferMessage(IDeferredNetworkMessageManager.TriggerType trigger, ulong key, FastBufferReader reader,
            ref NetworkContext context)
        {
            Deferred.Add((key, context.SenderId));
        }
    }

    public struct RpcMetadata
    {
        public ulong NetworkObjectId;
        public ushort NetworkBehaviourId;
        public uint NetworkRpcMethodId;
    }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct __RpcParams
    {
        public ServerRpcParams Server;
    }

    public static class RpcMessageHelpers
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Handle(ref NetworkContext context, ref RpcMetadata metadata, ref FastBufferReader payload,
            ref __RpcParams rpcParams)
        {
            var manager = (NetworkManager)context.SystemOwner;
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(metadata.NetworkObjectId, out var obj))
            {
                manager.DeferredMessageManager.DeferMessage(IDeferredNetworkMessageManager.TriggerType.OnSpawn,
                    metadata.NetworkObjectId, payload, ref context);
                return;
            }
            var behaviour = obj.GetNetworkBehaviourAtOrderIndex(metadata.NetworkBehaviourId);
            if (behaviour != null && NetworkBehaviour.__rpc_func_table.TryGetValue(behaviour.GetType(), out var table) &&
                table.TryGetValue(metadata.NetworkRpcMethodId, out var handler))
                handler(behaviour, payload, rpcParams);
        }
    }

    // An RPC's body: metadata, then the arguments its handler reads.
    public struct RpcMessage
    {
        public ulong SenderClientId;
        public RpcMetadata Metadata;
        public FastBufferReader ReadBuffer;

        internal static RpcMessage Read(FastBufferReader reader, ulong sender)
        {
            var message = new RpcMessage { SenderClientId = sender, ReadBuffer = reader };
            reader.ReadValueSafe(out message.Metadata);
            return message;
        }
    }

    // A client's RPC meant for other clients: target ids, the sender it names and the RPC.
    public struct ProxyMessage
    {
        public ulong[] TargetClientIds;
        public RpcMessage WrappedMessage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Handle(ref NetworkContext context)
        {
            var rpcParams = new __RpcParams { Server = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = WrappedMessage.SenderClientId } } };
            var sender = new NetworkContext { SystemOwner = context.SystemOwner, SenderId = WrappedMessage.SenderClientId, Timestamp = context.Timestamp };
            RpcMessageHelpers.Handle(ref sender, ref WrappedMessage.Metadata, ref WrappedMessage.ReadBuffer, ref rpcParams);
        }
    }

    // Its body: a zig-zag packed count of 4-byte entries each with a packed value, 8 more bytes,
    // then the length of the connection data and the data itself.
    public struct ConnectionRequestMessage
    {
        internal static unsafe byte[] ReadPayload(FastBufferReader reader)
        {
            var p = reader.GetUnsafePtrAtCurrentPosition();
            int pos = 0, size = p[0] & 7;
            uint zigzag = 0;
            for (var i = 0; i < size; i++) zigzag |= (uint)p[i] << (8 * i);
            pos += size;
            var entries = (int)(zigzag >> 3) >>> 1 ^ -((int)(zigzag >> 3) & 1);
            for (var i = 0; i < entries; i++) pos += 4 + (p[pos + 4] & 7);
            var length = *(int*)(p + pos + 8);
            return new ReadOnlySpan<byte>(p + pos + 12, length).ToArray();
        }
    }

    public struct AnticipationCounterSyncPongMessage { }
    public struct ChangeOwnershipMessage { }
    public struct ClientConnectedMessage { }
    public struct ClientDisconnectedMessage { }
    public struct ClientRpcMessage { }
    public struct ConnectionApprovedMessage { }
    public struct CreateObjectMessage { }
    public struct DestroyObjectMessage { }
    public struct DisconnectReasonMessage { }
    public struct ParentSyncMessage { }
    public struct SceneEventMessage { }
    public struct ServerLogMessage { }
    public struct ServerRpcMessage { }
    public struct TimeSyncMessage { }

    public interface INetworkSerializable
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
    }

    public enum SendTo { Everyone }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target) { }
    }

    // A view of a message body; copies share their read position, as Netcode's do.
    public struct FastBufferReader : IDisposable
    {
        sealed class Buffer
        {
            public byte[] Data;
            public int Position;
        }

        Buffer buffer;

        public FastBufferReader(ArraySegment<byte> data)
        {
            buffer = new Buffer { Data = GC.AllocateArray<byte>(data.Count, pinned: true) };
            data.AsSpan().CopyTo(buffer.Data);
        }

        public bool IsInitialized => buffer != null;
        public int Length => buffer.Data.Length;
        public int Position => buffer.Position;

        public unsafe byte* GetUnsafePtrAtCurrentPosition() =>
            (byte*)Unsafe.AsPointer(ref MemoryMarshal.GetArrayDataReference(buffer.Data)) + buffer.Position;

        public void Dispose()
        {
        }

        ReadOnlySpan<byte> Take(int bytes)
        {
            if (bytes < 0 || bytes > Length - Position) throw new OverflowException("Reading past the end of the buffer");
            buffer.Position += bytes;
            return buffer.Data.AsSpan(buffer.Position - bytes, bytes);
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));

        // The array is made before its bytes are known to be there, as Netcode does.
        public void ReadValueSafe<T>(out T[] value) where T : unmanaged
        {
            ReadValueSafe(out int count);
            value = new T[count];
            MemoryMarshal.Cast<byte, T>(Take(count * Unsafe.SizeOf<T>())).CopyTo(value);
        }

        public void ReadValueSafe(out string value, bool oneByteChars = false)
        {
            ReadValueSafe(out int count);
            value = System.Text.Encoding.ASCII.GetString(Take(count));
        }
    }

    public delegate void RpcReceiveFunction(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams);

    public class NetworkBehaviour : MonoBehaviour
    {
        public static readonly Dictionary<Type, Dictionary<uint, RpcReceiveFunction>> __rpc_func_table = new();
        public static readonly Dictionary<Type, Dictionary<uint, string>> __rpc_name_table = new();

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();

        protected virtual void __initializeRpcs()
        {
        }

        internal void InitializeRpcs() => __initializeRpcs();

        protected void __registerRpc(uint hash, RpcReceiveFunction func, string name)
        {
            if (!__rpc_func_table.TryGetValue(GetType(), out var table))
                __rpc_func_table[GetType()] = table = new();
            table[hash] = func;
            if (!__rpc_name_table.TryGetValue(GetType(), out var names))
                __rpc_name_table[GetType()] = names = new();
            names[hash] = name;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        static ulong nextId = 1;
        NetworkBehaviour[] behaviours = Array.Empty<NetworkBehaviour>();

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; set; }
        public bool IsSpawned { get; private set; }

        public void Spawn()
        {
            NetworkObjectId = nextId++;
            behaviours = GetComponentsInChildren<NetworkBehaviour>();
            foreach (var b in behaviours) b.InitializeRpcs();
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
        }

        public NetworkBehaviour GetNetworkBehaviourAtOrderIndex(ushort index) => index < behaviours.Length ? behaviours[index] : null;
    }

    public struct NetworkObjectReference
    {
        ulong id;

        public static implicit operator NetworkObjectReference(NetworkObject obj) => new() { id = obj.NetworkObjectId };

        public bool TryGet(out NetworkObject obj, NetworkManager manager = null)
        {
            return (manager ?? NetworkManager.Singleton).SpawnManager.SpawnedObjects.TryGetValue(id, out obj);
        }
    }

    public static class XXHash
    {
        public static unsafe ulong Hash64(byte* input, int length, ulong seed = 0) =>
            System.IO.Hashing.XxHash64.HashToUInt64(new ReadOnlySpan<byte>(input, length), (long)seed);
    }
}
