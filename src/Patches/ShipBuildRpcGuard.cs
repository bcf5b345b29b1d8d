/*
 * Harmony prefixes on ShipBuildModeManager's place and store server RPCs vet remote requests to
 * move or store ship furniture, and other calls run untouched. Each prefix first feeds the sender
 * to RpcGuard.BuildRateLimited. A burst above 8 is punished at once, but a plain rate-limit result
 * is acted on only after all other checks. The target is resolved to its PlaceableShipObject and,
 * when its unlockableID is in range, to the matching UnlockableItem, and IsProtectedFixture, built
 * on IsLightSwitch, decides from these whether it may be touched. Finally the sender must be
 * alive, in the hangar ship room and match the player index sent in the RPC.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace AntiHacker.Patches
{
    /// <summary>
    /// Ship build mode RPCs carry the object reference the sender is moving/storing and an
    /// unverified playerWhoMoved. Protected fixtures such as the Terminal may not be moved or stored.
    /// </summary>
    [HarmonyPatch(typeof(ShipBuildModeManager))]
    class ShipBuildRpcGuard
    {
        /// <summary>
        /// Any of three tests counts: a ShipLights component on the object or a child, an object
        /// name containing "LightSwitch", or an unlockable name containing "Light switch" with a
        /// space, all case-insensitive. Either argument may be null.
        /// </summary>
        static bool IsLightSwitch(NetworkObject netObj, UnlockableItem unlockable)
        {
            if (netObj != null)
            {
                if (netObj.GetComponentInChildren<ShipLights>() != null) return true;
                if (!string.IsNullOrEmpty(netObj.name)
                    && netObj.name.IndexOf("LightSwitch", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            if (unlockable != null && !string.IsNullOrEmpty(unlockable.unlockableName)
                && unlockable.unlockableName.IndexOf("Light switch", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the object must stay put. fixtureName always receives a value for the
        /// caller's log, even on the false path.
        /// </summary>
        static bool IsProtectedFixture(NetworkObject netObj, PlaceableShipObject shipObj, UnlockableItem unlockable, out string fixtureName)
        {
            // The default label prefers the unlockable name, then the object name, then "Unknown";
            // the named cases below overwrite it.
            fixtureName = unlockable?.unlockableName ?? netObj?.name ?? "Unknown";

            // Light switches are checked before the placeable-object check.
            if (IsLightSwitch(netObj, unlockable))
            {
                fixtureName = "Light Switch";
                return true;
            }

            // The Terminal may not be moved or stored.
            if (unlockable != null && unlockable.unlockableName == "Terminal")
            {
                fixtureName = "Terminal";
                return true;
            }

            // Charging stations are recognised by their object name.
            if (netObj != null && !string.IsNullOrEmpty(netObj.name))
            {
                if (netObj.name.IndexOf("ChargeStation", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || netObj.name.IndexOf("Charging", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    fixtureName = "Charging Station";
                    return true;
                }
            }

            // Anything not confirmed as placeable is protected. No PlaceableShipObject, no
            // collider, or a collider not tagged "PlaceableObject" each return true with the
            // default label, so false comes only from a tagged collider.
            if (shipObj == null || shipObj.placeObjectCollider == null || !shipObj.placeObjectCollider.CompareTag("PlaceableObject"))
                return true;

            return false;
        }

        [HarmonyPatch(nameof(ShipBuildModeManager.PlaceShipObjectServerRpc))]
        [HarmonyPrefix]
        static bool PlaceShipObject(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef, int playerWhoMoved)
        {
            ulong clientId;
            if (!RpcGuard.IsRemote(out clientId)) return true;

            int burst;
            // burst is read for the punishment threshold, and rateLimited is kept for the last
            // check of the method.
            bool rateLimited = RpcGuard.BuildRateLimited(clientId, 3, out burst);
            // A burst of 9 or more calls is punished regardless of the other checks, and smaller
            // bursts fall through.
            if (burst > 8)
            {
                Security.Punish(clientId, $"PlaceShipObjectServerRpc spam ({burst} calls/sec)");
                return false;
            }

            // Non-finite vectors, a height at or below -100, or a point outside the ship bounds
            // with margin 4 are punished. Short-circuit order means the later tests only see
            // finite positions.
            if (!RpcGuard.IsFinite(newPosition) || !RpcGuard.IsFinite(newRotation)
                || newPosition.y <= -100f || !RpcGuard.InsideShipBounds(newPosition, 4f))
            {
                Security.Punish(clientId, $"PlaceShipObjectServerRpc outside ship bounds {newPosition}");
                return false;
            }

            // Furniture must stay inside the inner cabin.
            if (!RpcGuard.InsideShipInnerRoom(newPosition, 1.5f))
            {
                // A point inside the ship bounds but outside the inner cabin, with margin 1.5, is
                // only logged and dropped, in contrast to the punishment for leaving the outer
                // bounds.
                Plugin.Log.LogWarning($"AntiHacker: blocked client {clientId} from placing ship object outside inner cabin at {newPosition}");
                return false;
            }

            NetworkObject netObj;
            if (!objectRef.TryGet(out netObj) || netObj == null) return false;

            PlaceableShipObject shipObj = netObj.GetComponentInChildren<PlaceableShipObject>();
            UnlockableItem unlockable = null;
            // The id is range-checked against the unlockables list. An out-of-range id leaves
            // unlockable null, so IsProtectedFixture falls back to the object name for its label
            // and tests.
            if (shipObj != null && StartOfRound.Instance != null && shipObj.unlockableID >= 0
                && shipObj.unlockableID < StartOfRound.Instance.unlockablesList.unlockables.Count)
            {
                unlockable = StartOfRound.Instance.unlockablesList.unlockables[shipObj.unlockableID];
            }

            string fixtureName;
            if (IsProtectedFixture(netObj, shipObj, unlockable, out fixtureName))
            {
                Plugin.Log.LogWarning($"AntiHacker: blocked client {clientId} from moving protected fixture '{fixtureName}'");
                return false;
            }

            var senderPlayer = RpcGuard.GetSenderPlayer(clientId);
            // playerWhoMoved comes from the client, so it is compared to the sender's own
            // playerClientId. A dead sender, one outside the hangar ship room, or an unknown
            // sender is dropped the same way.
            if (senderPlayer == null || senderPlayer.isPlayerDead || !senderPlayer.isInHangarShipRoom
                || playerWhoMoved != (int)senderPlayer.playerClientId)
            {
                Plugin.Log.LogWarning($"AntiHacker: blocked PlaceShipObjectServerRpc from client {clientId} (not in ship room or mismatched playerClientId={playerWhoMoved})");
                return false;
            }

            // Reached only when every check above passed, so a rate-limited call with a burst of 8
            // or less is dropped here without punishment.
            if (rateLimited)
            {
                Plugin.Log.LogWarning($"AntiHacker: dropping placement spam from client {clientId} ({burst}/sec)");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same sequence as PlaceShipObject, without the position checks and with an extra rule on
        /// which unlockables may be stored.
        /// </summary>
        [HarmonyPatch(nameof(ShipBuildModeManager.StoreObjectServerRpc))]
        [HarmonyPrefix]
        static bool StoreObject(NetworkObjectReference objectRef, int playerWhoStored)
        {
            ulong clientId;
            if (!RpcGuard.IsRemote(out clientId)) return true;

            int burst;
            bool rateLimited = RpcGuard.BuildRateLimited(clientId, 3, out burst);
            if (burst > 8)
            {
                Security.Punish(clientId, $"StoreObjectServerRpc spam ({burst} calls/sec)");
                return false;
            }

            NetworkObject netObj;
            if (!objectRef.TryGet(out netObj) || netObj == null) return false;

            PlaceableShipObject shipObj = netObj.GetComponentInChildren<PlaceableShipObject>();
            UnlockableItem unlockable = null;
            if (shipObj != null && StartOfRound.Instance != null && shipObj.unlockableID >= 0
                && shipObj.unlockableID < StartOfRound.Instance.unlockablesList.unlockables.Count)
            {
                unlockable = StartOfRound.Instance.unlockablesList.unlockables[shipObj.unlockableID];
            }

            string fixtureName;
            if (IsProtectedFixture(netObj, shipObj, unlockable, out fixtureName))
            {
                Plugin.Log.LogWarning($"AntiHacker: blocked client {clientId} from storing protected fixture '{fixtureName}'");
                return false;
            }

            // Objects that cannot be stored, and key ship equipment, stay placed.
            if (unlockable != null && (!unlockable.canBeStored
                || unlockable.unlockableName == "Terminal"
                || unlockable.unlockableName == "Teleporter"
                || unlockable.unlockableName == "Inverse Teleporter"))
            {
                // Reached when the unlockable was found and either cannot be stored or carries one
                // of the three names, which are compared exactly and case-sensitively.
                Plugin.Log.LogWarning($"AntiHacker: blocked client {clientId} from storing protected ship object '{unlockable.unlockableName}'");
                return false;
            }

            var senderPlayer = RpcGuard.GetSenderPlayer(clientId);
            // playerWhoStored is compared to the sender's playerClientId, as in PlaceShipObject.
            if (senderPlayer == null || senderPlayer.isPlayerDead || !senderPlayer.isInHangarShipRoom
                || playerWhoStored != (int)senderPlayer.playerClientId)
            {
                Plugin.Log.LogWarning($"AntiHacker: blocked StoreObjectServerRpc from client {clientId} (not in ship room or mismatched playerClientId={playerWhoStored})");
                return false;
            }

            // A throttled call below the punishment threshold is dropped only here, after the
            // fixture and sender checks have had their chance to log another problem.
            if (rateLimited)
            {
                Plugin.Log.LogWarning($"AntiHacker: dropping store spam from client {clientId} ({burst}/sec)");
                return false;
            }
            return true;
        }
    }
}
