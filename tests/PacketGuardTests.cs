/*
 * Tests of the host's packet guard. Whole packets are fed through the connection manager as a
 * client's Netcode would send them, and each test checks whether the game acts on them, whether
 * the sender stays connected and whether its Steam ID is banned. Malformed or unauthorized traffic
 * is punished, flooding only disconnects, harmless misdirected RPCs are dropped quietly, and
 * handlers that read arrays or strings get a length check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using AntiHacker.Patches;
using Example;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace AntiHacker.Tests
{
    // A client-side behaviour of the test's own, whose generated handler reads a string.
    public class ChatBox : NetworkBehaviour
    {
        public string lastMessage;

        [ServerRpc(RequireOwnership = false)]
        public void SendChatServerRpc(string message) => lastMessage = message;

        /// <summary>
        /// Registering under the method's name puts it in __rpc_name_table, so RpcBody can find
        /// handler 9001 by name.
        /// </summary>
        protected override void __initializeRpcs() => __registerRpc(9001, __rpc_handler_9001, nameof(SendChatServerRpc));

        static void __rpc_handler_9001(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out string message);
            ((ChatBox)target).SendChatServerRpc(message);
        }
    }

    public class PacketGuardTests : HostTest
    {
        readonly PlayerControllerB client;

        public PacketGuardTests() => client = JoinClient();

        uint T<TMessage>() => Type<TMessage>(Scene.Network);

        (uint, byte[]) ServerRpc(NetworkBehaviour target, string rpc, params object[] args) => (T<ServerRpcMessage>(), RpcBody(target, rpc, args));

        /// <summary>
        /// The int length is written apart from the payload, so a request can claim more bytes than
        /// it carries, as the 2000 given for "v73" does.
        /// </summary>
        static byte[] ConnectionRequest(string payload, int length) =>
            Packed(0).Concat(new byte[8]).Concat(Args(length)).Concat(Encoding.ASCII.GetBytes(payload)).ToArray();

        [Fact]
        public void WellFormedPacketFromAConnectedClientReachesTheGame()
        {
            // Both messages in the one packet run, in order: the later one leaves credits at 400
            // and vehicle 2 in the dropship.
            Send(client, ServerRpc(Scene.Terminal, "SyncGroupCreditsServerRpc", 450, 0), ServerRpc(Scene.Terminal, "BuyVehicleServerRpc", 2, 400, false));
            Assert.Equal((400, 2), (Scene.Terminal.groupCredits, Scene.Terminal.vehicleInDropship));
        }

        [Fact]
        public void MalformedPacketsAreDroppedAndTheSenderPunished()
        {
            var valid = Packet(ServerRpc(Scene.Terminal, "SyncGroupCreditsServerRpc", 1, 0));
            // Each case breaks one rule: 12 bytes fall short of the 16-byte header, a zeroed first
            // byte spoils the magic, a last byte set to 9 spoils the hash, a message claims 100
            // bytes but carries 5, a header byte of 0 has size bits no packed number uses, the
            // proxy and log lengths exceed their messages, scene event 3 is host-only, scene event
            // 8 arrives twice, and a connected client asks to join again.
            var cases = new Dictionary<string, byte[]>
            {
                ["packet too short"] = valid[..12],
                ["not a Netcode packet"] = valid.Select((b, i) => i == 0 ? (byte)0 : b).ToArray(),
                ["packet hash doesn't match"] = valid.Select((b, i) => i == valid.Length - 1 ? (byte)9 : b).ToArray(),
                ["message bigger than its packet"] = Wrap(Packed(T<ServerRpcMessage>()).Concat(Packed(100)).Concat(new byte[5]).ToArray(), 1),
                ["bad message header"] = Wrap(new byte[] { 0 }, 1),
                ["sent a message only the host can send (ClientRpcMessage x1)"] = Packet((T<ClientRpcMessage>(), new byte[0])),
                ["proxy target list longer than its message"] = Packet((T<ProxyMessage>(), Args(100, 0ul))),
                ["server log string longer than its message"] = Packet((T<ServerLogMessage>(), new byte[] { 0 }.Concat(Packed(50)).Concat(new byte[4]).ToArray())),
                ["sent a scene change only the host can send"] = Packet((T<SceneEventMessage>(), new byte[] { 3 })),
                ["finished joining a second time"] = Packet((T<SceneEventMessage>(), new byte[] { 8 }), (T<SceneEventMessage>(), new byte[] { 8 })),
                ["asked to join a second time"] = Packet((T<ConnectionRequestMessage>(), ConnectionRequest("v,1", 3)))
            };
            foreach (var (reason, packet) in cases)
            {
                // A fresh sender for each case, since every case punishes and disconnects its
                // sender.
                var sender = JoinClient();
                Send(sender, packet);
                Assert.True(Punished(sender), reason);
                Assert.Contains("Malformed/unauthorized Netcode packet: " + reason, Log.ToString());
            }
            // None of the packets reached the game: the credits keep their starting 500.
            Assert.Equal(500, Scene.Terminal.groupCredits);
        }

        [Fact]
        public void FloodingOnlyDisconnects()
        {
            // Both 2001 empty packets and one packet of 20001 scene events count as flooding,
            // which disconnects without banning.
            for (var i = 0; i < 2001; i++) Send(client, Packet());
            Assert.False(Connected(client));
            Assert.False(Banned(client.playerSteamId));

            var other = JoinClient();
            Send(other, Packet(Enumerable.Repeat((T<SceneEventMessage>(), new byte[0]), 20001).ToArray()));
            Assert.False(Connected(other));
            Assert.False(Banned(other.playerSteamId));
            Assert.Contains("too many packets or messages", Log.ToString());
        }

        [Fact]
        public void PendingClientJoinsWithAConnectionRequestAndNothingElse()
        {
            var steamId = NewSteamId();
            // A connected client that is not yet approved: its RPC is ignored until its connection
            // request is approved.
            var clientId = Scene.Connect(steamId, out var transportId);
            Scene.Network.ConnectionManager.Receive(transportId, Packet(ServerRpc(Scene.Terminal, "SyncGroupCreditsServerRpc", 1, 0)));
            Assert.Equal(500, Scene.Terminal.groupCredits);

            var payload = $"v73,{steamId}";
            Scene.Network.ConnectionManager.Receive(transportId, Packet((T<ConnectionRequestMessage>(), ConnectionRequest(payload, payload.Length))));
            Assert.True(Scene.Network.ConnectedClients.ContainsKey(clientId));
            Assert.Equal(steamId, Security.ClientSteamIds[clientId]);
        }

        [Fact]
        public void MalformedConnectionRequestIsPunished()
        {
            var steamId = NewSteamId();
            var clientId = Scene.Connect(steamId, out var transportId);
            // The request claims 2000 payload bytes but carries 3; the sender is banned and its
            // pending entry removed.
            Scene.Network.ConnectionManager.Receive(transportId, Packet((T<ConnectionRequestMessage>(), ConnectionRequest("v73", 2000))));
            Assert.Contains("bad connection request", Log.ToString());
            Assert.True(Banned(steamId));
            Assert.False(Scene.Network.ConnectionManager.PendingClients.ContainsKey(clientId));
        }

        [Fact]
        public void UnmappedOrUnknownSendersAndDeferredMessagesAreDropped()
        {
            var rpc = Packet(ServerRpc(Scene.Terminal, "SyncGroupCreditsServerRpc", 1, 0));
            Scene.Network.ConnectionManager.Receive(424242, rpc);

            var stranger = Scene.Connect(NewSteamId(), out var transportId);
            // Removing the pending entry leaves a transport with no client behind it, so its RPC
            // is dropped as well.
            Scene.Network.ConnectionManager.PendingClients.Remove(stranger);
            Scene.Network.ConnectionManager.Receive(transportId, rpc);
            Assert.Equal(500, Scene.Terminal.groupCredits);

            // An RPC on object 99999, which does not exist, is dropped instead of deferred, and
            // its sender is not punished.
            Send(client, (T<ServerRpcMessage>(), Args(99999ul, (ushort)0, (ushort)0, 3001u, 1, 0)));
            Assert.Empty(Scene.Network.DeferredMessageManager.Deferred);
            Assert.True(Connected(client));
        }

        [Fact]
        public void ClientRpcsHostOnlyRpcsAndWrappedServerRpcsArePunished()
        {
            Rpc(client, Scene.Round, "BuyShipUnlockableClientRpc", 99999, -1);
            Assert.True(Punished(client));
            Assert.Contains("Called __rpc_handler_1003, a ClientRpc only the host can call", Log.ToString());

            var debugger = JoinClient();
            Rpc(debugger, Scene.Round, "Debug_SyncSetTimeScaleRpc", 9f);
            Assert.True(Punished(debugger));
            Assert.Contains("a host-only/debug Rpc", Log.ToString());

            var proxy = JoinClient();
            // A server RPC wrapped in a proxy message is punished and never runs, so the credits
            // stay at 500.
            Send(proxy, (T<ProxyMessage>(), Args(0, proxy.actualClientId).Concat(RpcBody(Scene.Terminal, "SyncGroupCreditsServerRpc", 1, 0)).ToArray()));
            Assert.True(Punished(proxy));
            Assert.Equal(500, Scene.Terminal.groupCredits);
        }

        [Fact]
        public void PlayerRpcsOnAnotherPlayersBody_OwnerOnlyPunished_UniversalDroppedSilently()
        {
            var victim = JoinClient();
            // PlayerJumpRpc aimed at another player's body is dropped without punishment yet works
            // on the sender's own; UpdatePlayerPositionRpc on another's body punishes and leaves
            // the victim at (0, 1, 3).
            Rpc(client, victim, "PlayerJumpRpc");
            Assert.False(victim.isJumping);
            Assert.True(Connected(client));
            Rpc(client, client, "PlayerJumpRpc");
            Assert.True(client.isJumping);

            Rpc(client, victim, "UpdatePlayerPositionRpc", new Vector3(50, 0, 0));
            Assert.True(Punished(client));
            Assert.Equal(new Vector3(0, 1, 3), victim.transform.position);
        }

        [Fact]
        public void ProxiedRpcIsCreditedToItsRealSender()
        {
            var named = JoinClient();
            // The proxy names another client, yet the RPC moves the sender's own body and nobody
            // is punished, so it is judged by its real sender.
            Send(client, (T<ProxyMessage>(), Args(0, named.actualClientId).Concat(RpcBody(client, "UpdatePlayerPositionRpc", new Vector3(1, 1, 1))).ToArray()));
            Assert.Equal(new Vector3(1, 1, 1), client.transform.position);
            Assert.True(Connected(named) && Connected(client));
        }

        [Fact]
        public void DepartingClientsStateIsForgotten()
        {
            Send(client, (T<SceneEventMessage>(), new byte[] { 8 }));
            // Read by reflection from BatchGuard's private static field "clients", so renaming
            // that field breaks this test; scene event 8 gives the client an entry there.
            var clients = (System.Collections.IDictionary)typeof(BatchGuard).GetField("clients", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.True(clients.Contains(client.actualClientId));
            Scene.Network.DisconnectClient(client.actualClientId);
            Assert.False(clients.Contains(client.actualClientId));
        }

        [Fact]
        public void LengthGuardChecksEveryHandlerThatReadsAnArrayOrString()
        {
            // Handlers 3002 and this file's 9001 must carry a Harmony patch, while 3001 must not.
            var patched = Harmony.GetAllPatchedMethods().Where(m => m.Name.StartsWith("__rpc_handler_")).Select(m => m.Name).ToList();
            Assert.Contains("__rpc_handler_3002", patched);
            Assert.Contains("__rpc_handler_9001", patched);
            Assert.DoesNotContain("__rpc_handler_3001", patched);
        }

        [Fact]
        public void OverlongArrayOrStringPunishesAndDoesNotRun_OneThatFitsRuns()
        {
            var chat = HostScene.Spawn<ChatBox>("Chat");
            Rpc(client, chat, "SendChatServerRpc", "hello");
            // Lengths that fit run normally: the chat keeps "hello", the order holds two items,
            // and credits end at 400.
            Rpc(client, Scene.Terminal, "BuyItemsServerRpc", new[] { 4, 5 }, 400, 0);
            Assert.Equal(("hello", 2), (chat.lastMessage, Scene.Terminal.orderedItems.Length));

            // The string claims 40 bytes but only two follow, so the sender is punished and the
            // earlier message stays.
            Send(client, (T<ServerRpcMessage>(), RpcBody(chat, "SendChatServerRpc").Concat(Args(40, Encoding.ASCII.GetBytes("hi"))).ToArray()));
            Assert.True(Punished(client));
            Assert.Equal("hello", chat.lastMessage);

            var other = JoinClient();
            // An array claiming 1000 ints with three behind it is punished, and credits stay at
            // the 400 left by the earlier order.
            Send(other, (T<ServerRpcMessage>(), RpcBody(Scene.Terminal, "BuyItemsServerRpc", 1000, 1, 2, 3)));
            Assert.True(Punished(other));
            Assert.Equal(400, Scene.Terminal.groupCredits);
        }
    }
}
