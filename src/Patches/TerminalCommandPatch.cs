using System;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace AntiHacker.Patches
{
    /// <summary>
    /// Intercepts terminal commands. A Harmony prefix on ParsePlayerSentence returns
    /// our own reply node instead of the vanilla parse result.
    ///
    /// fixship             - repairs the ship.
    /// clean all           - host-only; stores every storable placed ship object.
    /// clean &lt;name&gt;        - host-only; stores placed ship objects whose name matches.
    /// money &lt;n&gt;, +n, -n  - host-only, with EnableMoneyCommand; sets or adjusts group credits.
    /// </summary>
    [HarmonyPatch(typeof(Terminal))]
    internal class TerminalCommandPatch
    {
        private static TerminalNode Reply(string text)
        {
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.clearPreviousText = true;
            node.displayText = text + "\n\n";
            return node;
        }

        [HarmonyPatch(nameof(Terminal.ParsePlayerSentence))]
        [HarmonyPrefix]
        private static bool ParsePlayerSentencePrefix(Terminal __instance, ref TerminalNode __result)
        {
            // Same normalization the base code applies (it strips ' : ; , .)
            string sentence = __instance.screenText.text
                .Substring(__instance.screenText.text.Length - __instance.textAdded)
                .Replace("'", "").Replace(":", "").Replace(";", "")
                .Replace(",", "").Replace(".", "").Trim().ToLowerInvariant();

            // fixship has no host check here, so any player who types it at their own terminal
            // runs Plugin.RepairShip locally.
            if (sentence == "fixship")
            {
                __result = Reply(Plugin.RepairShip());
                return false;
            }

            if (sentence == "clean all")
            {
                __result = HandleCleanAll();
                return false;
            }

            // Tested after "clean all", so "clean all" never reaches the name search; the 6 is the
            // length of "clean ".
            if (sentence.StartsWith("clean "))
            {
                __result = HandleClean(__instance, sentence.Substring(6).Trim());
                return false;
            }

            if (sentence == "money" || sentence.StartsWith("money "))
            {
                __result = HandleMoney(__instance, sentence.Substring(5).Trim());
                return false;
            }

            return true;
        }

        private static TerminalNode HandleMoney(Terminal terminal, string amount)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsHost)
                return Reply("Only the host can change the credits.");
            if (!Plugin.Instance.EnableMoneyCommand.Value)
                return Reply("The money command is disabled (EnableMoneyCommand).");
            if (!int.TryParse(amount, out int value))
                return Reply("Usage: money <amount>, money +<amount> or money -<amount>.");

            // A signed amount adjusts the credits, never below zero; a plain one sets them.
            int credits = amount.StartsWith("+") || amount.StartsWith("-") ? Math.Max(0, terminal.groupCredits + value) : value;
            // The host's own sync RPC applies the credits as the terminal does.
            terminal.SyncGroupCreditsServerRpc(credits, terminal.numberOfItemsInDropship);
            return Reply($"Group credits set to {credits}.");
        }

        private static TerminalNode HandleCleanAll()
        {
            // The store RPCs below come from the host, so the remote-client guard in
            // ShipBuildRpcGuard lets them through.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsHost)
                return Reply("Only the host can clean ship objects.");

            var player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null)
                return Reply("Player not found.");

            int cleaned = 0;
            foreach (var placeable in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>())
            {
                if (placeable == null || placeable.parentObject == null) continue;

                // Only valid unlockables
                int uid = placeable.unlockableID;
                // An unlockableID outside the list would throw on indexing, so such objects are
                // skipped.
                if (uid < 0 || uid >= StartOfRound.Instance.unlockablesList.unlockables.Count) continue;
                UnlockableItem unlockable = StartOfRound.Instance.unlockablesList.unlockables[uid];
                if (unlockable == null || unlockable.unlockableName == "Terminal") continue;
                // Objects already stored are skipped so they are not counted twice.
                if (unlockable.inStorage || !unlockable.canBeStored) continue;

                // Skip objects far below the map
                if (placeable.parentObject.transform.position.y < -100f) continue;

                // Skip objects that still have grabbable items on them
                if (placeable.parentObject.GetComponentInChildren<GrabbableObject>() != null) continue;

                // Cancel build mode before storing
                if (ShipBuildModeManager.Instance.InBuildMode)
                    ShipBuildModeManager.Instance.CancelBuildMode(cancel: true);

                var netObj = placeable.parentObject.GetComponent<NetworkObject>();
                if (netObj == null) continue;

                NetworkObjectReference objRef = netObj;
                // The count rises once per RPC sent, so the reply counts requests, not confirmed
                // stores.
                ShipBuildModeManager.Instance.StoreObjectServerRpc(objRef, (int)player.playerClientId);
                cleaned++;
            }

            return Reply($"Stored {cleaned} objects.");
        }

        private static TerminalNode HandleClean(Terminal terminal, string searchName)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsHost)
                return Reply("Only the host can clean ship objects.");

            var player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null)
                return Reply("Player not found.");

            int cleaned = 0;
            string cleanedName = "";
            foreach (var placeable in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>())
            {
                if (placeable == null || placeable.parentObject == null) continue;

                // Only valid unlockables whose name matches
                int uid = placeable.unlockableID;
                if (uid < 0 || uid >= StartOfRound.Instance.unlockablesList.unlockables.Count) continue;
                UnlockableItem unlockable = StartOfRound.Instance.unlockablesList.unlockables[uid];
                if (unlockable == null || string.IsNullOrEmpty(unlockable.unlockableName)) continue;
                // searchName is already lowercased by the parser, so lowercasing the unlockable
                // name makes the match case-insensitive; "clean tele" matches every name
                // containing "tele".
                if (!unlockable.unlockableName.ToLower().Contains(searchName)) continue;
                if (unlockable.unlockableName == "Terminal") continue;
                if (unlockable.inStorage || !unlockable.canBeStored) continue;

                // Skip objects far below the map
                if (placeable.parentObject.transform.position.y < -100f) continue;

                // Skip objects that still have grabbable items on them
                if (placeable.parentObject.GetComponentInChildren<GrabbableObject>() != null) continue;

                // Cancel build mode before storing
                if (ShipBuildModeManager.Instance.InBuildMode)
                    ShipBuildModeManager.Instance.CancelBuildMode(cancel: true);

                var netObj = placeable.parentObject.GetComponent<NetworkObject>();
                if (netObj == null) continue;

                NetworkObjectReference objRef = netObj;
                ShipBuildModeManager.Instance.StoreObjectServerRpc(objRef, (int)player.playerClientId);
                cleaned++;
                // Only the last matched name is kept, so when several kinds match, the reply names
                // just one of them.
                cleanedName = unlockable.unlockableName;
            }

            if (cleaned > 0)
                return Reply($"Stored {cleaned} '{cleanedName}'(s).");

            // Also shown when every match was filtered out, for example by being stored already or
            // having items on it.
            return Reply($"Could not find a storable object matching '{searchName}' on the ship.");
        }
    }
}
