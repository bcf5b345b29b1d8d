/*
 * Guards the host's receive path in Unity Netcode by detouring six engine methods with MonoMod
 * hooks. Each raw packet from a client is walked message by message in Check before the engine
 * sees it, using per-transport rate counts and per-client join state held in static dictionaries.
 * A failing packet is dropped and the sender is either disconnected, for flooding, or punished
 * through Security. Later hooks refuse messages from unapproved senders, drop deferred client
 * messages, and classify each Rpc's generated handler by scanning its IL, so ClientRpcs, host-only
 * Rpcs and owner-only player Rpcs from clients are refused. Hook must run once to install
 * everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using MonoMod.RuntimeDetour;
using Unity.Netcode;
using UnityEngine;
using static AntiHacker.Patches.LengthGuard;

namespace AntiHacker.Patches
{
    /// <summary>
    /// Checks a whole batched Netcode packet, the 16-byte header and length
    /// of each message in it, so nothing indexes past the packet's actual end.
    /// </summary>
    internal static class BatchGuard
    {
        /// <summary>
        /// Expected value of the ushort at offset 0 of every packet; anything else is rejected as
        /// not a Netcode packet.
        /// </summary>
        private const ushort Magic = 4448;

        /// <summary>
        /// Bytes before the first message: magic at +0, message count at +2, total length at +4 and
        /// body hash at +8.
        /// </summary>
        private const int HeaderSize = 16;

        /// <summary>
        /// Upper bound for the int read at +8 past the prefixed entries of a connection request.
        /// </summary>
        public const int MaxConnectionData = 1024;

        /// <summary>
        /// Scene event values a client may send; any other value in a client's SceneEventMessage is
        /// refused.
        /// </summary>
        private const byte LoadComplete = 6;

        private const byte UnloadComplete = 7;

        private const byte SynchronizeComplete = 8;

        // Whole packets per transport every second.
        private const int MaxPacketsPerSecond = 2000;

        // Messages per transport every second.
        private const int MaxMessagesPerSecond = 20000;

        /// <summary>The message types only a host sends to its clients.</summary>
        private static readonly Type[] hostOnlyMessages =
        {
            typeof(AnticipationCounterSyncPongMessage),
            typeof(ChangeOwnershipMessage),
            typeof(ClientConnectedMessage),
            typeof(ClientDisconnectedMessage),
            typeof(ClientRpcMessage),
            typeof(ConnectionApprovedMessage),
            typeof(CreateObjectMessage),
            typeof(DestroyObjectMessage),
            typeof(DisconnectReasonMessage),
            typeof(ParentSyncMessage),
            typeof(TimeSyncMessage)
        };

        /// <summary>
        /// Cached message type indices, rebuilt by RulesFor whenever the message manager differs
        /// from rulesFor.
        /// </summary>
        private static BatchRules rules;

        private static NetworkMessageManager rulesFor;

        // Whole packets and the messages in them every second, per transport.
        private static readonly Dictionary<ulong, (float Since, int Packets, int Messages)> rates = new();

        // Approval and scene state, by client id.
        private static readonly Dictionary<ulong, ClientBatchState> clients = new();

        /// <summary>Null when <paramref name="data"/> passes every check, otherwise why it doesn't.</summary>
        public static string Check(ArraySegment<byte> data, Func<ArraySegment<byte>, ulong> hash, BatchRules rules,
            ClientBatchState client)
        {
            // A null array or fewer than 16 bytes fails before any pointer read, so the header
            // reads below have their bytes.
            if (data.Array is null || data.Count < HeaderSize)
                return "packet too short";

            unsafe
            {
                // Pins the array so the raw reads below can address it; packet points at the
                // segment's first byte.
                fixed (byte* pPacket = data.Array)
                {
                    var packet = pPacket + data.Offset;

                    // The length field at +4 must equal the segment length exactly, so later
                    // bounds checks can trust data.Count as the packet end.
                    if (*(ushort*)packet != Magic || *(int*)(packet + 4) != data.Count)
                        return "not a Netcode packet";

                    // The hash at +8 covers everything after the header.
                    if ((long)hash(new(data.Array, data.Offset + HeaderSize, data.Count - HeaderSize)) !=
                        *(long*)(packet + 8))
                        return "packet hash doesn't match";

                    // pos is an offset from packet, not from the array, and moves past each
                    // message header and body in turn.
                    var pos = HeaderSize;

                    // The ushort at +2 is the declared message count; the loop stops early with a
                    // reason if the bytes run out first.
                    for (var i = 0; i < *(ushort*)(packet + 2); i++)
                    {
                        // Each message starts with two packed values, type then body length; for
                        // example bytes 0x29 0x0A 0x01 give type 5 and length 33.
                        if (!Packed(packet, data.Count, ref pos, out var type) ||
                            !Packed(packet, data.Count, ref pos, out var length))
                            return "bad message header";

                        // length is uint and the right side int, so both widen to long and a huge
                        // length such as 0xFFFFFFFF fails here instead of wrapping.
                        if (length > data.Count - pos)
                            return "message bigger than its packet";

                        // HostOnly holds the indices of the types listed in hostOnlyMessages that
                        // the manager has registered.
                        if (rules.HostOnly.Contains(type))
                            return "sent a message only the host can send";

                        if (type == rules.Proxy)
                        {
                            // The first four bytes of the body are read as the target count;
                            // length < 4 keeps that int read inside the message.
                            if (length < 4 || !Fits(*(int*)(packet + pos), 8, (int)length - 4))
                                return "proxy target list longer than its message";
                        }

                        if (type == rules.ServerLog)
                        {
                            // The string's packed length sits one byte into the body, and it is
                            // read with the message end as its limit so it cannot reach into the
                            // next message.
                            var n = pos + 1;
                            if (length < 2 || !Packed(packet, pos + (int)length, ref n, out var logLength) ||
                                !Fits((int)logLength, 1, pos + (int)length - n))
                                return "server log string longer than its message";
                        }

                        if (type == rules.ConnectRequest)
                        {
                            // Accepted is refreshed by ClientState from PendingClients, so a
                            // request from an approved client or a repeat request fails.
                            if (client.Accepted || client.Requested)
                                return "asked to join a second time";

                            // Marked before the data check, so a later request in the same packet
                            // fails even when this one is bad.
                            client.Requested = true;

                            // The connection data layout is only checked when connection approval
                            // is on.
                            if (rules.Approval && !ConnectionData(packet, pos, pos + (int)length))
                                return "bad connection request";
                        }

                        if (type == rules.SceneEvent && length > 0)
                        {
                            // The first body byte is the scene event type; an empty
                            // SceneEventMessage skips this check.
                            var sceneEvent = packet[pos];

                            if (sceneEvent != LoadComplete && sceneEvent != UnloadComplete &&
                                sceneEvent != SynchronizeComplete)
                                return "sent a scene change only the host can send";
                            if (sceneEvent == SynchronizeComplete && client.Synchronized)
                                return "finished joining a second time";

                            // Once set, Synchronized stays true until the client's state is
                            // removed.
                            client.Synchronized |= sceneEvent == SynchronizeComplete;
                        }

                        // Safe to add: the length check above keeps pos at or below data.Count.
                        pos += (int)length;
                    }
                }
            }

            // Null means the packet passed; the caller treats any string as a failure reason.
            return null;
        }

        /// <summary>The message types declared in a whole packet, in order.</summary>
        public static unsafe List<uint> Types(ArraySegment<byte> data)
        {
            // An empty list comes back for a segment too short to hold a header.
            var types = new List<uint>();

            if (data.Array is null || data.Count < HeaderSize)
                return types;

            fixed (byte* pPacket = data.Array)
            {
                var packet = pPacket + data.Offset;
                var pos = HeaderSize;

                for (var i = 0; i < *(ushort*)(packet + 2); i++)
                {
                    // Unlike Check, a bad header ends the walk quietly and keeps the types already
                    // found, since this only feeds a log message.
                    if (!Packed(packet, data.Count, ref pos, out var type) ||
                        !Packed(packet, data.Count, ref pos, out var length) || length > data.Count - pos)
                        break;

                    types.Add(type);
                    pos += (int)length;
                }
            }

            return types;
        }

        /// <summary>Whether a connection request's prefixed entries and its connection data fit inside the message.</summary>
        private static unsafe bool ConnectionData(byte* p, int pos, int end)
        {
            // The first packed value is a zigzag-encoded entry count.
            if (!Packed(p, end, ref pos, out var zigzag))
                return false;

            // Zigzag decode: 4 gives 2 and 3 gives -2; a negative count runs the loop zero times.
            var length = (int)zigzag >>> 1 ^ -((int)zigzag & 1);
            for (var i = 0; i < length; i++)
            {
                // Each entry is four fixed bytes followed by a packed value, both bounded by end.
                pos += 4;
                if (pos > end || !Packed(p, end, ref pos, out _))
                    return false;
            }

            // At least 12 bytes must remain: the int at +8 is a length for the bytes that follow
            // those 12.
            if (end - pos < 12)
                return false;

            // The length must be non-negative, no more than MaxConnectionData and within the bytes
            // left after the 12.
            var aux = *(int*)(p + pos + 8);
            return aux >= 0 && aux <= MaxConnectionData && aux <= end - pos - 12;
        }

        /// <summary>A FastBufferReader.ReadPackedUInt32 read of p[pos..length), false rather than throwing when it doesn't fit.</summary>
        private static unsafe bool Packed(byte* p, int length, ref int pos, out uint value)
        {
            // value is zero on every false return.
            value = 0;

            if (pos >= length)
                return false;

            // The low three bits of the first byte give the total byte count, 1 to 5; 0, 6 and 7
            // are rejected, as is a count that runs past length.
            var bytes = p[pos] & 7;
            if (bytes == 0 || bytes > 5 || bytes > length - pos)
                return false;

            // With five bytes the value is the next four bytes little-endian, and the first byte
            // holds only the count.
            if (bytes == 5)
                value = p[pos + 1] | (uint)p[pos + 2] << 8 | (uint)p[pos + 3] << 16 | (uint)p[pos + 4] << 24;
            else
            {
                // With one to four bytes the bytes are joined little-endian and the three count
                // bits are shifted off: 0x0A 0x01 is 0x10A, which gives 33.
                for (var i = 0; i < bytes; i++)
                    value |= (uint)p[pos + i] << (8 * i);

                value >>= 3;
            }

            pos += bytes;
            return true;
        }

        private static unsafe ulong Hash(ArraySegment<byte> body)
        {
            // XXHash.Hash64 over the body with seed 0; Check compares the result with the long
            // stored at +8.
            fixed (byte* p = body.Array)
                return XXHash.Hash64(p + body.Offset, body.Count, 0);
        }

        /// <summary>Whether the transport has sent more packets or messages this second than allowed.</summary>
        private static bool Flooding(ulong transportId, int messages)
        {
            // realtimeSinceStartup, so the window keeps running while the game is paused or time
            // is scaled.
            var now = Time.realtimeSinceStartup;
            // A window older than one second, or none at all, starts fresh at now with zero
            // counts.
            if (!rates.TryGetValue(transportId, out var window) || now - window.Since >= 1)
                window = (now, 0, 0);

            // Counts the packet and its messages into the window and stores it; the 2001st packet,
            // or the message that passes 20000, within one second fails.
            rates[transportId] = (window.Since, ++window.Packets, window.Messages += messages);
            return window.Packets > MaxPacketsPerSecond || window.Messages > MaxMessagesPerSecond;
        }

        /// <summary>On the host, checks each received packet and drops, disconnects or punishes what fails.</summary>
        private static void OnData(DataEvent orig, NetworkConnectionManager self, ulong transportId,
            ref ArraySegment<byte> payload, float receiveTime)
        {
            // Peers that are not the server skip every check.
            if (!self.LocalClient.IsServer)
            {
                orig(self, transportId, ref payload, receiveTime);
                return;
            }

            // Packets from a transport with no mapped client id are dropped without reaching the
            // engine.
            if (!self.TransportIdToClientIdMap.TryGetValue(transportId, out var clientId))
                return;

            // The structural check runs first, so packets that fail it are never counted toward
            // the rate.
            var reason = Check(payload, Hash, RulesFor(self), ClientState(self, clientId));
            var flooding = false;
            // The ushort at +2 is the message count, which Check has already bounded to the
            // packet.
            if (reason is null && Flooding(transportId, BitConverter.ToUInt16(payload.Array, payload.Offset + 2)))
            {
                reason = "too many packets or messages";
                flooding = true;
            }

            if (reason is null)
            {
                orig(self, transportId, ref payload, receiveTime);
                return;
            }

            // Built before the state is removed, for example "sent a message only the host can
            // send (ClientRpcMessage x1)".
            var detailedReason = reason + " (" + Contents(self.MessageManager, payload) + ")";
            // Both dictionaries lose the sender's entry, so a reconnecting client starts with
            // fresh counts and join state.
            rates.Remove(transportId);
            clients.Remove(clientId);

            // Flooding only disconnects; every other failure goes to Security.Punish with the
            // reason.
            if (flooding)
                Security.Disconnect(self.NetworkManager, clientId, detailedReason);
            else
                Security.Punish(clientId, "Malformed/unauthorized Netcode packet: " + detailedReason);
        }

        /// <summary>The message types declared in a packet, grouped and named, for saying what one was.</summary>
        private static string Contents(NetworkMessageManager messages, ArraySegment<byte> payload)
        {
            try
            {
                // m_ReverseTypeMap is indexed by message type, and an index past its end or a null
                // entry is shown as "type N".
                var names = messages.m_ReverseTypeMap;
                // Groups repeated types, keeps the first ten groups and writes each as name and
                // count, for example "ClientRpcMessage x3".
                return string.Join(", ", Types(payload).GroupBy(type => type).Take(10).Select(group =>
                    $"{(group.Key < names.Length ? names[group.Key]?.Name : null) ?? $"type {group.Key}"} x{group.Count()}"));
            }
            catch
            {
                // Any exception while naming the types yields this text in place of the list.
                return "unreadable";
            }
        }

        /// <summary>OnMessage, but refusing what ProcessIncomingMessageQueue would only then discard.</summary>
        private static void OnMessage(HandleMessage orig, NetworkMessageManager self,
            in NetworkMessageHeader header, FastBufferReader reader, ulong senderId, float timestamp,
            int serializedHeaderSize)
        {
            // Applies only on the server to messages from non-host senders; id 0 and other peers
            // pass straight through.
            if (senderId != 0 && self.m_Owner is NetworkManager manager && manager.IsServer)
            {
                // A sender known to neither collection is dropped; the reader is disposed here
                // because it is not handed on.
                var pending = manager.ConnectionManager.PendingClients.TryGetValue(senderId, out var client);
                if (!pending && !manager.ConnectionManager.ConnectedClients.ContainsKey(senderId))
                {
                    reader.Dispose();
                    return;
                }

                // A pending sender gets nothing through while still awaiting approval, and
                // otherwise only its ConnectionRequestMessage.
                if (pending && !manager.ConnectionManager.ConnectedClients.ContainsKey(senderId) &&
                    (client.ConnectionState == PendingClient.State.PendingApproval ||
                     header.MessageType != RulesFor(manager.ConnectionManager).ConnectRequest))
                {
                    reader.Dispose();
                    return;
                }
            }

            orig(self, header, reader, senderId, timestamp, serializedHeaderSize);
        }

        /// <summary>Forgets a departing client's state.</summary>
        private static void OnClientGone(ClientGone orig, NetworkConnectionManager self, ulong clientId)
        {
            // Removed before the engine's own handling runs, so the next packet from a reused id
            // builds new state.
            clients.Remove(clientId);
            orig(self, clientId);
        }

        /// <summary>On the host, drops messages from clients that would be deferred.</summary>
        private static void OnDefer(DeferMessage orig, DeferredMessageManager self, IDeferredNetworkMessageManager.TriggerType trigger, ulong key,
            FastBufferReader reader, ref NetworkContext context)
        {
            // On the server every deferred message from a client is discarded instead of queued.
            if (context.SenderId != 0 && context.SystemOwner is NetworkManager manager && manager.IsServer)
                return;

            orig(self, trigger, key, reader, ref context);
        }

        /// <summary>On the host, checks the Rpc a client wraps in a ProxyMessage before it is handled.</summary>
        private static void OnProxyHandle(HandleProxy orig, ref ProxyMessage self, ref NetworkContext context)
        {
            // A ProxyMessage with no wrapped buffer is dropped without being handled.
            if (!self.WrappedMessage.ReadBuffer.IsInitialized)
                return;

            // The wrapped message is credited to the client that actually sent it.
            if (context.SenderId != 0 && context.SystemOwner is NetworkManager manager && manager.IsServer)
            {
                // Credits the wrapped Rpc to the real sender before it is validated and delivered.
                self.WrappedMessage.SenderClientId = context.SenderId;

                // isProxy is true here, so a ServerRpc wrapped inside a proxy is also refused.
                var reason = ValidateRpc(manager, context.SenderId, in self.WrappedMessage.Metadata, true,
                    out var silentDrop);

                if (reason is not null)
                {
                    Security.Punish(context.SenderId, reason);
                    return;
                }

                // A silent drop neither punishes nor delivers.
                if (silentDrop)
                    return;
            }

            orig(ref self, ref context);
        }

        private static void OnRpcHandle(HandleRpc orig, ref NetworkContext context, ref RpcMetadata metadata,
            ref FastBufferReader payload, ref __RpcParams rpcParams)
        {
            // Same checks as the proxy path, except that a directly sent ServerRpc is allowed.
            if (context.SenderId != 0 && context.SystemOwner is NetworkManager manager && manager.IsServer)
            {
                var reason = ValidateRpc(manager, context.SenderId, in metadata, false, out var silentDrop);

                if (reason is not null)
                {
                    Security.Punish(context.SenderId, reason);
                    return;
                }

                if (silentDrop)
                    return;
            }

            orig(ref context, ref metadata, ref payload, ref rpcParams);
        }

        /// <summary>
        /// Checks one Rpc a client sent before it is delivered, by the kind
        /// of its generated handler.
        /// </summary>
        /// <param name="silentDrop">
        /// Set when the message should just be dropped, no punishment, no
        /// disconnect: a universal Rpc on another player's body.
        /// </param>
        private static string ValidateRpc(NetworkManager manager, ulong senderId, in RpcMetadata metadata,
            bool isProxy, out bool silentDrop)
        {
            silentDrop = false;

            // Unknown or destroyed objects return no reason, so the Rpc reaches the engine
            // unchecked.
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(metadata.NetworkObjectId, out var obj) || obj == null)
                return null;

            var behaviour = obj.GetNetworkBehaviourAtOrderIndex(metadata.NetworkBehaviourId);

            // No behaviour at that index, no handler table for its type or no handler for the
            // method id also return no reason.
            if (behaviour == null ||
                !NetworkBehaviour.__rpc_func_table.TryGetValue(behaviour.GetType(), out var table) ||
                !table.TryGetValue(metadata.NetworkRpcMethodId, out var func) || func == null)
                return null;

            // The handler's classification is cached in rpcKinds after the first scan.
            var kind = GetRpcKind(func.Method);

            if (kind == RpcKind.ClientRpc)
                return "Called " + func.Method.Name + ", a ClientRpc only the host can call";

            if (isProxy && kind == RpcKind.ServerRpc)
                return "Wrapped " + func.Method.Name + ", a ServerRpc, inside ProxyMessage";

            if (kind == RpcKind.HostOnlyUniversalRpc)
                return "Called " + func.Method.Name + ", a host-only/debug Rpc";

            // Only a player body owned by someone other than the sender is checked further; a
            // ServerRpc on such a body passes.
            if (behaviour is PlayerControllerB && obj.OwnerClientId != senderId)
            {
                if (kind == RpcKind.OwnerOnlyPlayerRpc)
                    return "Called PlayerControllerB Rpc (" + func.Method.Name + ") on another player's body (owner=" +
                           obj.OwnerClientId + ")";

                // Universal Rpcs on another player's body are dropped without punishment.
                if (kind == RpcKind.UniversalRpc)
                {
                    silentDrop = true;
                    return null;
                }
            }

            return null;
        }

        /// <summary>Whether an Rpc handler's first Rpc call is to a ClientRpc.</summary>
        internal static bool IsClientRpc(MethodInfo handler)
        {
            return GetRpcKind(handler) == RpcKind.ClientRpc;
        }

        private static RpcKind GetRpcKind(MethodInfo handler)
        {
            // Each handler is classified once; later calls read the cache.
            if (!rpcKinds.TryGetValue(handler, out var kind))
                rpcKinds[handler] = kind = ClassifyRpcHandler(handler);

            return kind;
        }

        /// <summary>
        /// Classifies an Rpc handler by the first method it calls that carries a known Rpc attribute.
        /// </summary>
        private static RpcKind ClassifyRpcHandler(MethodInfo handler)
        {
            // No IL body, for example on a method without one, classifies as Other.
            var body = handler.GetMethodBody()?.GetILAsByteArray();
            if (body is null)
                return RpcKind.Other;

            // Every byte position is tried, not only opcode starts, so bytes inside operands are
            // also tried and a failing token is skipped by the catch below.
            for (var i = 0; i + 4 < body.Length; i++)
                if (body[i] == 0x28 || body[i] == 0x6F) // call / callvirt
                {
                    try
                    {
                        // The four bytes after the opcode are read as a metadata token and
                        // resolved in the handler's module.
                        var method = handler.Module.ResolveMethod(BitConverter.ToInt32(body, i + 1));
                        // Attribute order decides: ClientRpc, then ServerRpc, then Rpc, and the
                        // first resolved method carrying any of them ends the scan.
                        if (method.IsDefined(typeof(ClientRpcAttribute), false))
                            return RpcKind.ClientRpc;
                        if (method.IsDefined(typeof(ServerRpcAttribute), false))
                            return RpcKind.ServerRpc;
                        if (method.IsDefined(typeof(RpcAttribute), false))
                        {
                            // Among Rpc-attributed methods, name lists pick the host-only and
                            // owner-only kinds; every other Rpc is universal.
                            if (IsHostOnlyUniversalTarget(method))
                                return RpcKind.HostOnlyUniversalRpc;

                            if (IsOwnerOnlyPlayerTarget(method))
                                return RpcKind.OwnerOnlyPlayerRpc;

                            return RpcKind.UniversalRpc;
                        }
                    }
                    catch (Exception ex) when (ex is ArgumentException or TypeLoadException or FileNotFoundException
                                                   or FileLoadException or MemberAccessException)
                    {
                        // Not a resolvable method token: keep scanning.
                    }
                }

            return RpcKind.Other;
        }

        private static bool IsHostOnlyUniversalTarget(MethodBase method)
        {
            // Matched by name only, so any Rpc-attributed method with one of these names on any
            // type counts as host-only.
            return method.Name is "SendClientCalculatingRpc"
                or "ResetClientCalculatingRpc"
                or "SendClientsBodyIdRpc"
                or "Debug_SyncSetTimeScaleRpc"
                or "SwitchIsInsideFactoryRpc";
        }

        private static bool IsOwnerOnlyPlayerTarget(MethodBase method)
        {
            // Matched by name only; ValidateRpc applies this kind to PlayerControllerB behaviours.
            return method.Name is "UpdatePlayerPositionRpc" or "DropAllHeldItemsRpc" or "DropAllHeldItemsNonexactRpc";
        }

        private static ClientBatchState ClientState(NetworkConnectionManager self, ulong clientId)
        {
            // State is created on a client's first packet and kept until removed on disconnect or
            // failure.
            if (!clients.TryGetValue(clientId, out var client))
                clients[clientId] = client = new();

            // Recomputed each packet, so a client counts as accepted once it leaves
            // PendingClients.
            client.Accepted = !self.PendingClients.ContainsKey(clientId);
            return client;
        }

        private static BatchRules RulesFor(NetworkConnectionManager self)
        {
            var messages = self.MessageManager;

            // Rebuilt whenever a different message manager is seen, so indices from an earlier
            // session are not reused.
            if (rules is null || rulesFor != messages)
            {
                rulesFor = messages;
                rules = new()
                {
                    ConnectRequest = messages.GetMessageType(typeof(ConnectionRequestMessage)),
                    SceneEvent = messages.GetMessageType(typeof(SceneEventMessage)),
                    Proxy = messages.GetMessageType(typeof(ProxyMessage)),
                    ServerLog = messages.GetMessageType(typeof(ServerLogMessage)),
                    Approval = self.NetworkManager.NetworkConfig.ConnectionApproval
                };

                // Types the manager has not registered are skipped instead of failing.
                foreach (var type in hostOnlyMessages)
                    if (messages.m_MessageTypes.TryGetValue(type, out var index))
                        rules.HostOnly.Add(index);
            }

            return rules;
        }

        /// <summary>
        /// Each delegate matches its target method, with the instance, if any, as the first
        /// parameter; the On* handlers take one as orig to call the engine's original code.
        /// </summary>
        private delegate void ClientGone(NetworkConnectionManager self, ulong clientId);

        private delegate void DataEvent(NetworkConnectionManager self, ulong transportId, ref ArraySegment<byte> payload,
            float receiveTime);

        private delegate void DeferMessage(DeferredMessageManager self,
            IDeferredNetworkMessageManager.TriggerType trigger, ulong key, FastBufferReader reader,
            ref NetworkContext context);

        private delegate void HandleMessage(NetworkMessageManager self, in NetworkMessageHeader header,
            FastBufferReader reader, ulong senderId, float timestamp, int serializedHeaderSize);

        private delegate void HandleProxy(ref ProxyMessage self, ref NetworkContext context);

        private delegate void HandleRpc(ref NetworkContext context, ref RpcMetadata metadata,
            ref FastBufferReader payload, ref __RpcParams rpcParams);

        /// <summary>How a generated Rpc handler is classified, see <see cref="ClassifyRpcHandler"/>.</summary>
        private enum RpcKind
        {
            /// <summary>
            /// Also the result when the IL cannot be read or no call resolves to an attributed
            /// method.
            /// </summary>
            Other,
            ClientRpc,
            ServerRpc,
            UniversalRpc,
            HostOnlyUniversalRpc,
            OwnerOnlyPlayerRpc
        }

        /// <summary>
        /// Holding the Hook objects keeps the detours installed for the process's lifetime.
        /// </summary>
        private static Hook dataHook, messageHook, deferHook, disconnectHook, rpcHook, proxyHook;

        /// <summary>Each Rpc handler's cached classification.</summary>
        private static readonly Dictionary<MethodInfo, RpcKind> rpcKinds = new();

        /// <summary>Installs the Netcode hooks.</summary>
        public static void Hook()
        {
            try
            {
                // Each Hook detours its engine method to the matching On* handler as soon as it is
                // constructed.
                dataHook = new(
                    typeof(NetworkConnectionManager).GetMethod("DataEventHandler", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!,
                    typeof(BatchGuard).GetMethod(nameof(OnData), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!);
                messageHook = new(
                    typeof(NetworkMessageManager).GetMethod("HandleMessage", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!,
                    typeof(BatchGuard).GetMethod(nameof(OnMessage), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!);
                deferHook = new(
                    typeof(DeferredMessageManager).GetMethod("DeferMessage", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!,
                    typeof(BatchGuard).GetMethod(nameof(OnDefer), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!);
                disconnectHook = new(
                    typeof(NetworkConnectionManager).GetMethod("OnClientDisconnectFromServer", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!,
                    typeof(BatchGuard).GetMethod(nameof(OnClientGone), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!);
                rpcHook = new(
                    typeof(RpcMessageHelpers).GetMethod("Handle", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!,
                    typeof(BatchGuard).GetMethod(nameof(OnRpcHandle), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!);
                proxyHook = new(
                    typeof(ProxyMessage).GetMethod("Handle", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!,
                    typeof(BatchGuard).GetMethod(nameof(OnProxyHandle), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!);
            }
            catch (Exception ex)
            {
                // A failure stops installation at that hook: the hooks built before it stay active
                // and the rest are never installed.
                Plugin.Log.LogError($"Failed to hook Netcode BatchGuard handlers: {ex}");
            }
        }
    }
}
