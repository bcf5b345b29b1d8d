/*
 * Harmony prefixes on two ShipBuildModeManager server RPCs filter requests from remote senders
 * before the game's handler runs, and returning false skips that handler. When RpcGuard.IsRemote
 * reports a local call, the request passes straight through. Placement is checked in order: first
 * the position and rotation values (failures are punished), then the object's identity (blocked
 * with a log warning), then the rate limit. Storing skips the geometry step. Both prefixes find
 * the object's unlockable entry by bounds-checking PlaceableShipObject.unlockableID against
 * StartOfRound's unlockables list, then share IsLightSwitch.
 */
using HarmonyLib;
using System;
using Unity.Netcode;
using UnityEngine;

namespace AntiHacker.Patches
{
    /// <summary>
    /// Validates ship-object placement and storage RPCs sent by remote clients.
    ///
    /// Placement requests with non-finite values, positions far below the map or
    /// outside the ship are punished. The light switch and terminal cannot be moved,
    /// and protected objects cannot be stored. Both RPCs are rate-limited per client.
    /// </summary>
    [HarmonyPatch(typeof(ShipBuildModeManager))]
    internal class ShipBuildRpcGuard
    {
        /// <summary>
        /// Returns true if any one of three tests matches: a ShipLights component in the object's
        /// children, an object name containing "LightSwitch", or an unlockable name containing
        /// "Light switch" (both name tests ignore case). Either argument may be null, and that
        /// argument's tests are then skipped.
        /// </summary>
        private static bool IsLightSwitch(NetworkObject netObj, UnlockableItem unlockable)
        {
            if (netObj != null)
            {
                if (netObj.GetComponentInChildren<ShipLights>() != null)
                    return true;
                if (!string.IsNullOrEmpty(netObj.name) &&
                    netObj.name.IndexOf("LightSwitch", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            if (unlockable != null && !string.IsNullOrEmpty(unlockable.unlockableName) &&
                unlockable.unlockableName.IndexOf("Light switch", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }

        [HarmonyPatch(nameof(ShipBuildModeManager.PlaceShipObjectServerRpc))]
        [HarmonyPrefix]
        private static bool PlaceShipObject(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef)
        {
            if (!RpcGuard.IsRemote(out var sender))
                return true;

            // The height limit is inclusive, so y = -100f is punished while y = -99.9f reaches the
            // InsideShip test. These failures call Security.Punish, a stronger response than the
            // log-and-drop used for the blocked objects below.
            if (!RpcGuard.IsFinite(newPosition) || !RpcGuard.IsFinite(newRotation) ||
                newPosition.y <= -100f || !RpcGuard.InsideShip(newPosition))
            {
                Security.Punish(sender, $"PlaceShipObjectServerRpc to invalid position {newPosition}");
                return false;
            }

            // Light switch and terminal are immovable - block moving them
            if (objectRef.TryGet(out var netObj, null) && netObj != null)
            {
                UnlockableItem unlockable = null;
                // If the object has no PlaceableShipObject or its ID is out of range, unlockable
                // stays null. The Terminal check then cannot match, and IsLightSwitch relies only
                // on its component and name tests.
                var placeable = netObj.GetComponentInChildren<PlaceableShipObject>();
                if (placeable != null && StartOfRound.Instance != null &&
                    placeable.unlockableID >= 0 &&
                    placeable.unlockableID < StartOfRound.Instance.unlockablesList.unlockables.Count)
                {
                    unlockable = StartOfRound.Instance.unlockablesList.unlockables[placeable.unlockableID];
                }
                if (IsLightSwitch(netObj, unlockable))
                {
                    Plugin.Log.LogWarning($"AntiHacker: blocked client {sender} from moving the Light Switch");
                    return false;
                }
                // Exact, case-sensitive name comparison; "terminal" would not match.
                if (unlockable != null && unlockable.unlockableName == "Terminal")
                {
                    Plugin.Log.LogWarning($"AntiHacker: blocked client {sender} from moving the Terminal");
                    return false;
                }
            }

            // The rate limit is consulted only for requests that passed every earlier check,
            // because blocked requests have already returned.
            if (RpcGuard.RateLimited(sender, 10))
            {
                Plugin.Log.LogWarning($"AntiHacker: dropping placement spam from client {sender}");
                return false;
            }

            return true;
        }

        [HarmonyPatch(nameof(ShipBuildModeManager.StoreObjectServerRpc))]
        [HarmonyPrefix]
        private static bool StoreObject(NetworkObjectReference objectRef)
        {
            if (!RpcGuard.IsRemote(out var sender))
                return true;

            // If the reference cannot be resolved, the identity checks are skipped and only the
            // rate limit can stop the request.
            if (objectRef.TryGet(out var netObj, null) && netObj != null)
            {
                UnlockableItem unlockable = null;
                var placeable = netObj.GetComponentInChildren<PlaceableShipObject>();
                if (placeable != null && StartOfRound.Instance != null &&
                    placeable.unlockableID >= 0 &&
                    placeable.unlockableID < StartOfRound.Instance.unlockablesList.unlockables.Count)
                {
                    unlockable = StartOfRound.Instance.unlockablesList.unlockables[placeable.unlockableID];
                }
                if (IsLightSwitch(netObj, unlockable))
                {
                    Plugin.Log.LogWarning($"AntiHacker: blocked client {sender} from storing the Light Switch");
                    return false;
                }
                // An unlockable marked as not storable is blocked whatever its name. The three
                // listed names are protected even when canBeStored is true, and they must match
                // exactly.
                if (unlockable != null && (!unlockable.canBeStored || unlockable.unlockableName == "Terminal" ||
                                           unlockable.unlockableName == "Teleporter" ||
                                           unlockable.unlockableName == "Inverse Teleporter"))
                {
                    Plugin.Log.LogWarning($"AntiHacker: blocked client {sender} from storing protected ship object '{unlockable.unlockableName}'");
                    return false;
                }
            }

            // Storing passes 5 to RateLimited, whereas placement passes 10.
            if (RpcGuard.RateLimited(sender, 5))
            {
                Plugin.Log.LogWarning($"AntiHacker: dropping store spam from client {sender}");
                return false;
            }
            return true;
        }
    }
}
