/*
 * Harmony prefixes on three Terminal server RPCs receive each call's newGroupCredits argument,
 * which Harmony binds by parameter name. Calls that RpcGuard.IsRemote does not flag as remote run
 * unchanged. For remote calls, the result of CreditsValid is returned directly, so a false result
 * skips the original RPC body. Only the credits value is examined here, and each prefix passes its
 * RPC name as the label.
 */
using HarmonyLib;
using UnityEngine;

namespace AntiHacker.Patches
{
    /// <summary>
    /// Block clients from forging group credit values.
    /// SyncGroupCreditsServerRpc, BuyItemsServerRpc and BuyVehicleServerRpc take the target
    /// credits as an argument - validate it.
    /// </summary>
    [HarmonyPatch(typeof(Terminal))]
    internal class TerminalRpcGuard
    {
        [HarmonyPatch(nameof(Terminal.SyncGroupCreditsServerRpc))]
        [HarmonyPrefix]
        private static bool SyncGroupCredits(int newGroupCredits)
        {
            if (!RpcGuard.IsRemote(out var sender)) return true;
            return RpcGuard.CreditsValid(sender, newGroupCredits, "SyncGroupCreditsServerRpc");
        }

        [HarmonyPatch(nameof(Terminal.BuyItemsServerRpc))]
        [HarmonyPrefix]
        private static bool BuyItems(int newGroupCredits)
        {
            if (!RpcGuard.IsRemote(out var sender)) return true;
            return RpcGuard.CreditsValid(sender, newGroupCredits, "BuyItemsServerRpc");
        }

        [HarmonyPatch(nameof(Terminal.BuyVehicleServerRpc))]
        [HarmonyPrefix]
        private static bool BuyVehicle(int newGroupCredits)
        {
            if (!RpcGuard.IsRemote(out var sender)) return true;
            return RpcGuard.CreditsValid(sender, newGroupCredits, "BuyVehicleServerRpc");
        }
    }
}
