/*
 * Harmony prefixes on three Terminal credit-changing server RPCs let calls not flagged by
 * RpcGuard.IsRemote run unchanged. For flagged calls they pass the reported credit value and the
 * RPC's name to RpcGuard.CreditsValid, whose answer alone decides whether the game's handler runs.
 * No other argument is inspected.
 */
using HarmonyLib;

namespace AntiHacker.Patches
{
    [HarmonyPatch(typeof(Terminal))]
    class TerminalRpcGuard
    {
        [HarmonyPatch(nameof(Terminal.SyncGroupCreditsServerRpc))]
        [HarmonyPrefix]
        static bool SyncGroupCredits(int newGroupCredits)
        {
            ulong clientId;
            if (!RpcGuard.IsRemote(out clientId)) return true;
            return RpcGuard.CreditsValid(clientId, newGroupCredits, nameof(Terminal.SyncGroupCreditsServerRpc));
        }

        [HarmonyPatch(nameof(Terminal.BuyItemsServerRpc))]
        [HarmonyPrefix]
        static bool BuyItems(int newGroupCredits)
        {
            ulong clientId;
            if (!RpcGuard.IsRemote(out clientId)) return true;
            return RpcGuard.CreditsValid(clientId, newGroupCredits, nameof(Terminal.BuyItemsServerRpc));
        }

        [HarmonyPatch(nameof(Terminal.BuyVehicleServerRpc))]
        [HarmonyPrefix]
        static bool BuyVehicle(int newGroupCredits)
        {
            ulong clientId;
            if (!RpcGuard.IsRemote(out clientId)) return true;
            return RpcGuard.CreditsValid(clientId, newGroupCredits, nameof(Terminal.BuyVehicleServerRpc));
        }
    }
}
