// A fresh host for each test, with the plugin loaded once as the loader loads it, and clients'
// packets built as a client's Netcode builds them.
using System;
using System.IO;
using System.Linq;
using System.Text;
using AntiHacker;
using BepInEx;
using Example;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AntiHacker.Tests
{
    /// <summary>
    /// Tests run one at a time, as the assembly attribute demands, because Console.Out,
    /// Plugin.Instance and Security's tables are process-wide.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// Kept so that Dispose can restore the real console after each test has redirected it to
        /// Log.
        /// </summary>
        static readonly TextWriter console = Console.Out;
        /// <summary>
        /// A folder of its own for each run, so config files and the kick list never mix with those
        /// of another run.
        /// </summary>
        static readonly string folder = Path.Combine(Path.GetTempPath(), "antihacker-tests-" + Guid.NewGuid().ToString("N"));
        protected readonly StringWriter Log = new();
        protected readonly HostScene Scene;

        /// <summary>
        /// The paths are set before LoadPlugin so the plugin's config and persistent files are
        /// created inside the temporary folder.
        /// </summary>
        static HostTest()
        {
            Paths.ConfigPath = Path.Combine(folder, "config");
            Application.persistentDataPath = folder;
            Directory.CreateDirectory(folder);
            HostScene.LoadPlugin();
        }

        /// <summary>
        /// Plugin.Instance outlives each test, so every setting a test may change is put back here;
        /// the console is redirected before the scene is built so that messages logged while
        /// building it land in Log too.
        /// </summary>
        protected HostTest()
        {
            var p = Plugin.Instance;
            (p.AllowClientStartEnd.Value, p.EnableTeleport.Value, p.EnableMoneyCommand.Value, p.ForceVanillaLobby.Value) = (true, false, false, false);
            (p.PersistKickList.Value, p.RotationTipEveryTime.Value, p.LockShipScrapUntilCompany.Value, p.MaxShipGrabsPerSecond.Value) = (true, false, true, 3);
            Console.SetOut(Log);
            Scene = HostScene.Create();
        }

        public void Dispose() => Console.SetOut(console);

        /// <summary>
        /// Static, so IDs stay unique across every test of the run, even after a test has banned
        /// one.
        /// </summary>
        static ulong nextSteamId = 76561190000001000ul;

        protected static ulong NewSteamId() => nextSteamId++;

        // A remote client that joined under a Steam ID of its own.
        protected PlayerControllerB JoinClient() => Scene.Join(NewSteamId());

        protected static bool Banned(ulong steamId) => Security.IsBanned(steamId);

        protected bool Connected(PlayerControllerB player) => Scene.Network.ConnectedClients.ContainsKey(player.actualClientId);

        /// <summary>
        /// Both outcomes that Security.Punish produces: the Steam ID banned and the connection
        /// gone.
        /// </summary>
        protected bool Punished(PlayerControllerB player) => Banned(player.playerSteamId) && !Connected(player);

        // One frame with `key` pressed.
        protected static void Press(Key key)
        {
            // The key is down for exactly one frame, so every behaviour's Update sees it once.
            Keyboard.current.Press(key);
            Frame.Step();
        }

        protected static uint Type<T>(NetworkManager network) => network.ConnectionManager.MessageManager.GetMessageType(typeof(T));

        // A client's RPC on `target`, delivered in a batch packet as Netcode delivers it.
        protected void Rpc(PlayerControllerB sender, NetworkBehaviour target, string rpc, params object[] args) =>
            Send(sender, (Type<ServerRpcMessage>(Scene.Network), RpcBody(target, rpc, args)));

        protected static byte[] RpcBody(NetworkBehaviour target, string rpc, params object[] args)
        {
            // The RPC id is the key registered under the RPC's name; Single throws if that name is
            // missing, so a renamed RPC fails the test here.
            var id = NetworkBehaviour.__rpc_name_table[target.GetType()].Single(e => e.Value == rpc).Key;
            var index = Array.IndexOf(target.NetworkObject.GetComponentsInChildren<NetworkBehaviour>(), target);
            // Header: object id, behaviour index, a zero ushort and the RPC id, followed by the
            // arguments.
            return Args(target.NetworkObject.NetworkObjectId, (ushort)index, (ushort)0, id).Concat(Args(args)).ToArray();
        }

        /// <summary>
        /// Writes little-endian as BinaryWriter does: arrays and strings get an int length first, a
        /// byte[] is written raw with none, and a behaviour stands for its object id; any other
        /// type is skipped. Args(40, the bytes of "hi") gives 40, 0, 0, 0 and then the two bytes: a
        /// string claiming more than it carries.
        /// </summary>
        protected static byte[] Args(params object[] args)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            foreach (var arg in args)
            {
                switch (arg)
                {
                    case int i: w.Write(i); break;
                    case bool b: w.Write(b); break;
                    case float f: w.Write(f); break;
                    case ulong u: w.Write(u); break;
                    case ushort s: w.Write(s); break;
                    case uint u: w.Write(u); break;
                    case byte b: w.Write(b); break;
                    case Vector3 v: w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
                    case NetworkBehaviour o: w.Write(o.NetworkObject.NetworkObjectId); break;
                    case int[] a: w.Write(a.Length); Array.ForEach(a, w.Write); break;
                    case string s: w.Write(s.Length); w.Write(Encoding.ASCII.GetBytes(s)); break;
                    case byte[] bytes: w.Write(bytes); break;
                }
            }
            return stream.ToArray();
        }

        protected void Send(PlayerControllerB sender, params (uint Type, byte[] Body)[] messages) => Send(sender, Packet(messages));

        /// <summary>
        /// The packet arrives as if from the sender's transport connection, not through any
        /// test-only path of the guard.
        /// </summary>
        protected void Send(PlayerControllerB sender, byte[] packet) =>
            Scene.Network.ConnectionManager.Receive(Scene.Network.ConnectionManager.ClientIdToTransportId(sender.actualClientId), packet);

        protected static byte[] Packet(params (uint Type, byte[] Body)[] messages) =>
            Wrap(messages.SelectMany(m => Packed(m.Type).Concat(Packed((uint)m.Body.Length)).Concat(m.Body)).ToArray(), messages.Length);

        // Magic, message count, length and xxHash64 of the body, then the messages: each one's
        // packed type and length and its body.
        protected static byte[] Wrap(byte[] body, int count) =>
            Args((ushort)4448, (ushort)count, 16 + body.Length, System.IO.Hashing.XxHash64.HashToUInt64(body)).Concat(body).ToArray();

        /// <summary>
        /// The size in bytes sits in the low three bits, leaving 8·size−3 bits for the value. 100
        /// is not below 32, so it takes two bytes: 100&lt;&lt;3|2 = 802, written 0x22 0x03. Values
        /// of 2^29 and above get a 5 followed by the four raw bytes.
        /// </summary>
        protected static byte[] Packed(uint value)
        {
            for (var size = 1; size <= 4; size++)
                if (value < 1u << (8 * size - 3))
                    return BitConverter.GetBytes(value << 3 | (uint)size)[..size];
            return new byte[] { 5 }.Concat(BitConverter.GetBytes(value)).ToArray();
        }
    }
}
