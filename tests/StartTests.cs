/*
 * Checks that loading the plugin writes its config file with the expected defaults, loads the ban
 * list, and applies Harmony patches to the player update, connection approval, RPC dispatch,
 * transport data and terminal RPC handler methods.
 */
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using Xunit;

namespace AntiHacker.Tests
{
    public class StartTests : HostTest
    {
        [Fact]
        public void LoaderStartsEveryPart()
        {
            // The config is read back from BepInEx's config folder under the plugin GUID.
            var config = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.PLUGIN_GUID + ".cfg"));
            Assert.Contains("RecoveryKey = F9", config);
            Assert.Contains("MaxShipGrabsPerSecond = 3", config);
            Assert.True(Security.IsBanned(Security.DefaultBlacklist[0]));

            // Patched methods are matched by declaring type name plus method name.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            Assert.Contains("PlayerControllerB.Update", patched);
            Assert.Contains("GameNetworkManager.ConnectionApproval", patched);
            Assert.Contains("RpcMessageHelpers.Handle", patched);
            Assert.Contains("NetworkConnectionManager.DataEventHandler", patched);
            Assert.Contains("Terminal.__rpc_handler_3002", patched);
        }
    }
}
