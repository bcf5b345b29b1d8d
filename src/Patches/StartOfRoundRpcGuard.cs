/*
 * Harmony prefixes on StartOfRound's server RPCs screen remote calls for level changes, unlockable
 * purchases, returns from storage, game start and end, player ejection and debug actions, and
 * other calls run untouched. Index arguments are range-checked first, and out-of-range values are
 * punished. Purchases are throttled through RpcGuard.BuildRateLimited and compared against a cost
 * from GetUnlockableCost and the Terminal's credits, and credit totals finally go through
 * RpcGuard.CreditsValid. Start and end defer to RpcGuard.CanUseShipLever and ejection to a config
 * switch, while every debug RPC goes through DebugBlock.
 */
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace AntiHacker.Patches
{
    [HarmonyPatch(typeof(StartOfRound))]
    class StartOfRoundRpcGuard
    {
        /// <summary>
        /// The shop node's cost is used when positive. Otherwise the first positive cost among the
        /// terminal's keyword results, and then their compatible nouns' results, with a matching
        /// shipUnlockableID is returned. Returns 0 when nothing matches, which makes BuyUnlockable
        /// skip its cost comparisons. unlockable must not be null, since it is dereferenced at
        /// once.
        /// </summary>
        static int GetUnlockableCost(Terminal terminal, int unlockableID, UnlockableItem unlockable)
        {
            if (unlockable.shopSelectionNode != null && unlockable.shopSelectionNode.itemCost > 0)
                return unlockable.shopSelectionNode.itemCost;

            var nodes = terminal.terminalNodes?.allKeywords;
            if (nodes != null)
            {
                foreach (var keywordNode in nodes)
                {
                    if (keywordNode == null) continue;

                    if (keywordNode.specialKeywordResult != null
                        && keywordNode.specialKeywordResult.shipUnlockableID == unlockableID
                        && keywordNode.specialKeywordResult.itemCost > 0)
                    {
                        return keywordNode.specialKeywordResult.itemCost;
                    }

                    var compatibleNouns = keywordNode.compatibleNouns;
                    if (compatibleNouns == null) continue;

                    foreach (var noun in compatibleNouns)
                    {
                        var result = noun?.result;
                        if (result != null && result.shipUnlockableID == unlockableID && result.itemCost > 0)
                            return result.itemCost;
                    }
                }
            }

            return 0;
        }

        [HarmonyPatch(nameof(StartOfRound.ChangeLevelServerRpc))]
        [HarmonyPrefix]
        static bool ChangeLevel(StartOfRound __instance, int levelID, int newGroupCreditsAmount)
        {
            ulong clientId;
            if (!RpcGuard.IsRemote(out clientId)) return true;
            // The index is bounded against the levels array before CreditsValid sees the credit
            // figure, and an invalid index is punished rather than just dropped.
            if (levelID < 0 || levelID >= __instance.levels.Length)
            {
                Security.Punish(clientId, $"ChangeLevelServerRpc with invalid level {levelID}");
                return false;
            }
            return RpcGuard.CreditsValid(clientId, newGroupCreditsAmount, nameof(StartOfRound.ChangeLevelServerRpc));
        }

        [HarmonyPatch(nameof(StartOfRound.BuyShipUnlockableServerRpc))]
        [HarmonyPrefix]
        static bool BuyUnlockable(StartOfRound __instance, int unlockableID, int newGroupCreditsAmount)
        {
            ulong clientId;
            if (!RpcGuard.IsRemote(out clientId)) return true;
            if (unlockableID < 0 || unlockableID >= __instance.unlockablesList.unlockables.Count)
            {
                Security.Punish(clientId, $"BuyShipUnlockableServerRpc with invalid id {unlockableID}");
                return false;
            }

            int burst;
            // Unlike the ship build prefixes, a throttled purchase is dropped at once, and it is
            // punished only when burst exceeds 8.
            if (RpcGuard.BuildRateLimited(clientId, 3, out burst))
            {
                if (burst > 8) Security.Punish(clientId, $"BuyShipUnlockableServerRpc spam ({burst} calls/sec)");
                return false;
            }

            var unlockable = __instance.unlockablesList.unlockables[unlockableID];
            // && binds tighter than ||, so the item is refused if it is already unlocked, or if it
            // is neither always in stock nor has a shop node.
            if (unlockable.alreadyUnlocked || unlockable.alwaysInStock == false && unlockable.shopSelectionNode == null)
            {
                Security.Punish(clientId, $"BuyShipUnlockableServerRpc for non-purchasable ship object '{unlockable.unlockableName}' (id={unlockableID})");
                return false;
            }

            Terminal terminal = Object.FindObjectOfType<Terminal>();
            // The cost checks need a Terminal and are skipped for unlockables marked
            // hasBeenUnlockedByPlayer.
            if (terminal != null && !unlockable.hasBeenUnlockedByPlayer)
            {
                int cost = GetUnlockableCost(terminal, unlockableID, unlockable);
                int hostCredits = terminal.groupCredits;

                // Example with hostCredits 500 and cost 200: a sent total of -1, or of 500 and
                // above, is punished. 350 is above 500 - 200, so it is dropped with the resync
                // below, and 300 or 250 go on to CreditsValid. With cost 0 only a negative total
                // is caught here.
                if (newGroupCreditsAmount < 0 || (cost > 0 && newGroupCreditsAmount >= hostCredits))
                {
                    Security.Punish(clientId, $"BuyShipUnlockableServerRpc for '{unlockable.unlockableName}' without paying cost {cost} (hostCredits={hostCredits}, sentCredits={newGroupCreditsAmount})");
                    return false;
                }

                if (cost > 0 && newGroupCreditsAmount > hostCredits - cost)
                {
                    Plugin.Log.LogWarning($"AntiHacker: dropped BuyShipUnlockableServerRpc for '{unlockable.unlockableName}' from client {clientId} (paid less than cost {cost}: hostCredits={hostCredits}, sentCredits={newGroupCreditsAmount})");
                    // Before dropping, the client RPC is called with the host's credit total and
                    // -1, so the figure sent out is the host's and not the sender's.
                    __instance.BuyShipUnlockableClientRpc(hostCredits, -1);
                    return false;
                }
            }

            // Every remaining path, including the one where no Terminal was found, ends with
            // CreditsValid.
            return RpcGuard.CreditsValid(clientId, newGroupCreditsAmount, nameof(StartOfRound.BuyShipUnlockableServerRpc));
        }

        [HarmonyPatch(nameof(StartOfRound.ReturnUnlockableFromStorageServerRpc))]
        [HarmonyPrefix]
        static bool ReturnUnlockable(StartOfRound __instance, int unlockableID)
        {
            ulong clientId;
            if (!RpcGuard.IsRemote(out clientId)) return true;
            if (unlockableID < 0 || unlockableID >= __instance.unlockablesList.unlockables.Count)
            {
                Security.Punish(clientId, $"ReturnUnlockableFromStorageServerRpc with invalid id {unlockableID}");
                return false;
            }

            int burst;
            // Returns from storage are throttled like purchases, and no other check applies to
            // them.
            if (RpcGuard.BuildRateLimited(clientId, 3, out burst))
            {
                if (burst > 8) Security.Punish(clientId, $"ReturnUnlockableFromStorageServerRpc spam ({burst} calls/sec)");
                return false;
            }
            return true;
        }

        [HarmonyPatch(nameof(StartOfRound.StartGameServerRpc))]
        [HarmonyPrefix]
        static bool StartGame()
        {
            ulong clientId;
            if (!RpcGuard.IsRemote(out clientId)) return true;
            return RpcGuard.CanUseShipLever(clientId, nameof(StartOfRound.StartGameServerRpc), true, false);
        }

        [HarmonyPatch(nameof(StartOfRound.EndGameServerRpc))]
        [HarmonyPrefix]
        static bool EndGame()
        {
            ulong clientId;
            if (!RpcGuard.IsRemote(out clientId)) return true;
            return RpcGuard.CanUseShipLever(clientId, nameof(StartOfRound.EndGameServerRpc), false, false);
        }

        [HarmonyPatch(nameof(StartOfRound.ManuallyEjectPlayersServerRpc))]
        [HarmonyPrefix]
        static bool Eject()
        {
            ulong clientId;
            if (!RpcGuard.IsRemote(out clientId)) return true;
            // Remote ejection depends only on the AllowClientStartEnd config value, with no
            // punishment either way.
            return Plugin.Instance.AllowClientStartEnd.Value;
        }

        [HarmonyPatch(nameof(StartOfRound.Debug_EnableTestRoomServerRpc))]
        [HarmonyPrefix]
        static bool DebugTestRoom() => DebugBlock(nameof(StartOfRound.Debug_EnableTestRoomServerRpc));

        [HarmonyPatch(nameof(StartOfRound.Debug_ToggleAllowDeathServerRpc))]
        [HarmonyPrefix]
        static bool DebugDeath() => DebugBlock(nameof(StartOfRound.Debug_ToggleAllowDeathServerRpc));

        [HarmonyPatch(nameof(StartOfRound.Debug_ReviveAllPlayersServerRpc))]
        [HarmonyPrefix]
        static bool DebugRevive() => DebugBlock(nameof(StartOfRound.Debug_ReviveAllPlayersServerRpc));

        [HarmonyPatch(nameof(StartOfRound.Debug_SyncSetTimeScaleRpc))]
        [HarmonyPrefix]
        static bool DebugTimeScale() => DebugBlock(nameof(StartOfRound.Debug_SyncSetTimeScaleRpc));

        [HarmonyPatch(nameof(StartOfRound.SwitchIsInsideFactoryRpc))]
        [HarmonyPrefix]
        static bool DebugSwitchInsideFactory() => DebugBlock(nameof(StartOfRound.SwitchIsInsideFactoryRpc));

        /// <summary>
        /// Shared body of the five debug-style prefixes. Calls not flagged by IsRemote run, and
        /// each flagged call is punished and dropped with the RPC's name in the reason.
        /// </summary>
        static bool DebugBlock(string name)
        {
            ulong clientId;
            if (!RpcGuard.IsRemote(out clientId)) return true;
            Security.Punish(clientId, $"{name} called by a client");
            return false;
        }
    }
}
