/*
 * Harmony prefixes on the player controller's grab, throw and place server RPCs check each call
 * flagged by RpcGuard.IsRemote before the game's handler runs, and let every other call through
 * untouched. Each prefix resolves the network reference to a GrabbableObject. It then drops the
 * call by returning false, calls Security.Punish for contradictory requests, or returns true.
 * Grabs are checked for distance, the ship scrap lock and a per-client ship grab rate, and each
 * rejection goes through RpcGuard.RejectGrab. Throws and placements require that the sender holds
 * the item, and a throw can rewrite its ref arguments so the original handler receives corrected
 * ship flags and position.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace AntiHacker.Patches
{
    [HarmonyPatch(typeof(PlayerControllerB))]
    class PlayerItemRpcGuard
    {
        /// <summary>
        /// Grabs farther than this many metres from the sender's player are refused. The comparison
        /// is strict, so exactly 15 m passes and 15.1 m does not.
        /// </summary>
        const float MaxGrabDistance = 15f;

        /// <summary>
        /// Returns true for items the ship scrap lock in GrabObject leaves grabbable: a null item,
        /// one of five item types, or an object or item name matched by MatchesExemptItemName. The
        /// lock applies only when every test fails.
        /// </summary>
        static bool IsExemptFromShipScrapLock(GrabbableObject grabbable)
        {
            if (grabbable == null) return true;

            if (grabbable is RagdollGrabbableObject
                || grabbable is ClipboardItem
                || grabbable is KeyItem
                || grabbable is WhoopieCushionItem
                || grabbable is StunGrenadeItem)
            {
                return true;
            }

            // The Unity object name is tested first, then the item definition's name, which is
            // skipped when itemProperties is null.
            string objectName = grabbable.name;
            if (!string.IsNullOrEmpty(objectName) && MatchesExemptItemName(objectName)) return true;

            string itemName = grabbable.itemProperties != null ? grabbable.itemProperties.itemName : null;
            if (!string.IsNullOrEmpty(itemName) && MatchesExemptItemName(itemName)) return true;

            return false;
        }

        /// <summary>
        /// Case-insensitive substring search against fixed fragments, so text containing a fragment
        /// anywhere matches; for example "GoldenEgg" matches through "Egg".
        /// </summary>
        static bool MatchesExemptItemName(string text)
        {
            return text.IndexOf("Clipboard", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("StickyNote", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Ragdoll", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Key", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Whoopie", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Easter", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Egg", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Flashbang", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        [HarmonyPatch("GrabObjectServerRpc")]
        [HarmonyPrefix]
        static bool GrabObject(PlayerControllerB __instance, ref NetworkObjectReference grabbedObject)
        {
            ulong clientId;
            if (!RpcGuard.IsRemote(out clientId)) return true;

            NetworkObject netObj;
            // Unlike the throw and place prefixes, a reference that does not resolve, or an object
            // without a GrabbableObject, lets the grab through instead of dropping it.
            if (!grabbedObject.TryGet(out netObj) || netObj == null) return true;

            // The component may sit on a child of the networked object, so children are searched
            // too.
            GrabbableObject grabbable = netObj.GetComponentInChildren<GrabbableObject>();
            if (grabbable == null) return true;

            // Reject grabs reported from an implausible distance.
            float distance = Vector3.Distance(__instance.transform.position, grabbable.transform.position);
            if (distance > MaxGrabDistance)
            {
                Plugin.Log.LogWarning($"AntiHacker: blocked client {clientId} from grabbing '{grabbable.name}' from {distance:F1}m away");
                // RejectGrab receives the reference by ref, and its return value becomes the
                // prefix's answer.
                return RpcGuard.RejectGrab(ref grabbedObject);
            }

            // The lock and the rate limit apply only to items flagged as in the ship room while
            // IsCompanyMoon reports false.
            if (grabbable.isInShipRoom && !RpcGuard.IsCompanyMoon())
            {
                // With the config option on, ship scrap with a scrapValue above zero cannot be
                // grabbed unless exempt. This rejection is silent and returns before
                // ShipGrabRateLimited is reached, so the limiter never sees it.
                if (Plugin.Instance.LockShipScrapUntilCompany.Value
                    && grabbable.scrapValue > 0
                    && !IsExemptFromShipScrapLock(grabbable))
                {
                    return RpcGuard.RejectGrab(ref grabbedObject);
                }

                // The configured limit is clamped to at least 1, so a setting of 0 or below still
                // allows one ship grab per second instead of none.
                int maxPerSecond = Math.Max(1, Plugin.Instance.MaxShipGrabsPerSecond.Value);
                int grabs;
                // grabs receives the count reported by the limiter and is used only in the
                // warning.
                if (RpcGuard.ShipGrabRateLimited(clientId, maxPerSecond, out grabs))
                {
                    Plugin.Log.LogWarning($"AntiHacker: rate-limited client {clientId} grabbing ship object '{grabbable.name}' ({grabs}/{maxPerSecond} per sec)");
                    return RpcGuard.RejectGrab(ref grabbedObject);
                }
            }
            return true;
        }

        /// <summary>
        /// The three ref parameters let this prefix change the drop flags and the position that the
        /// game's handler then receives.
        /// </summary>
        [HarmonyPatch("ThrowObjectServerRpc")]
        [HarmonyPrefix]
        static bool ThrowObject(PlayerControllerB __instance, NetworkObjectReference grabbedObject,
            ref bool droppedInElevator, ref bool droppedInShipRoom, ref Vector3 targetFloorPosition)
        {
            ulong clientId;
            if (!RpcGuard.IsRemote(out clientId)) return true;

            NetworkObject netObj;
            // Unresolvable references and objects without a GrabbableObject are dropped here,
            // unlike in GrabObject.
            if (!grabbedObject.TryGet(out netObj) || netObj == null) return false;

            GrabbableObject grabbable = netObj.GetComponentInChildren<GrabbableObject>();
            if (grabbable == null) return false;

            // The sender must be recorded as the holder through either currentlyHeldObjectServer
            // or playerHeldBy. If neither matches, the throw is dropped.
            if (__instance.currentlyHeldObjectServer != grabbable && grabbable.playerHeldBy != __instance)
            {
                // Only a ship-room item whose flag claims a drop outside the ship room is
                // punished. Other unheld throws are just logged and dropped.
                if (grabbable.isInShipRoom && !droppedInShipRoom)
                {
                    Security.Punish(clientId, $"ThrowObjectServerRpc on unheld ship item '{grabbable.name}' with droppedInShipRoom={droppedInShipRoom}");
                    return false;
                }
                Plugin.Log.LogWarning($"AntiHacker: dropped ThrowObjectServerRpc from client {clientId} for unheld item '{grabbable.name}'");
                return false;
            }

            // This check runs before the TransformPoint below, so NaN or infinite components never
            // reach the conversion or the original handler.
            if (!RpcGuard.IsFinite(targetFloorPosition))
            {
                Security.Punish(clientId, $"ThrowObjectServerRpc with non-finite position {targetFloorPosition}");
                return false;
            }

            // The drop position is relative to the elevator when dropped in it, propsContainer otherwise.
            StartOfRound start = StartOfRound.Instance;
            // With no StartOfRound instance or a missing transform, floor is null and the position
            // is treated as already in world space.
            Transform floor = droppedInElevator ? start?.elevatorTransform : start?.propsContainer;
            Vector3 worldPos = floor != null ? floor.TransformPoint(targetFloorPosition) : targetFloorPosition;

            // The correction applies only when the sender is in the hangar ship room or the item
            // is flagged in the ship room.
            if (__instance.isInHangarShipRoom || grabbable.isInShipRoom)
            {
                if (RpcGuard.InsideShipInnerRoom(worldPos, 1f))
                {
                    if (!droppedInShipRoom || !droppedInElevator)
                    {
                        Plugin.Log.LogWarning($"AntiHacker: client {clientId} dropped '{grabbable.name}' inside ship room with droppedInShipRoom={droppedInShipRoom}; forcing ship flags true");
                        // Once droppedInElevator becomes true the handler reads the position
                        // relative to the elevator. A propsContainer-relative point is therefore
                        // converted through world space first, while a position that was already
                        // elevator-relative is left as is.
                        if (!droppedInElevator && start?.elevatorTransform != null)
                            targetFloorPosition = start.elevatorTransform.InverseTransformPoint(worldPos);
                        droppedInElevator = true;
                        droppedInShipRoom = true;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// This prefix only accepts or rejects the call and changes no arguments.
        /// </summary>
        [HarmonyPatch("PlaceObjectServerRpc")]
        [HarmonyPrefix]
        static bool PlaceObject(PlayerControllerB __instance, NetworkObjectReference grabbedObject, NetworkObjectReference parentObject, Vector3 placePositionOffset)
        {
            ulong clientId;
            if (!RpcGuard.IsRemote(out clientId)) return true;

            NetworkObject netObj;
            if (!grabbedObject.TryGet(out netObj) || netObj == null) return false;

            GrabbableObject grabbable = netObj.GetComponentInChildren<GrabbableObject>();
            if (grabbable == null) return false;

            // Same holder test as in ThrowObject, but here any unheld item in the ship room is
            // punished, whatever the flags say.
            if (__instance.currentlyHeldObjectServer != grabbable && grabbable.playerHeldBy != __instance)
            {
                if (grabbable.isInShipRoom)
                {
                    Security.Punish(clientId, $"PlaceObjectServerRpc on unheld ship item '{grabbable.name}'");
                    return false;
                }
                Plugin.Log.LogWarning($"AntiHacker: dropped PlaceObjectServerRpc from client {clientId} for unheld item '{grabbable.name}'");
                return false;
            }

            NetworkObject parentNetObj;
            // A non-finite offset and an unresolvable parent share one punishment.
            // Short-circuiting skips TryGet when the offset is already invalid.
            if (!RpcGuard.IsFinite(placePositionOffset) || !parentObject.TryGet(out parentNetObj) || parentNetObj == null)
            {
                Security.Punish(clientId, $"PlaceObjectServerRpc with invalid parentObject or offset {placePositionOffset}");
                return false;
            }

            // The parent itself and its children are both searched for EnemyAINestSpawnObject, and
            // a match on either punishes.
            if (parentNetObj.GetComponent<EnemyAINestSpawnObject>() != null
                || parentNetObj.GetComponentInChildren<EnemyAINestSpawnObject>() != null)
            {
                Security.Punish(clientId, $"PlaceObjectServerRpc parenting '{grabbable.name}' onto EnemyAINestSpawnObject");
                return false;
            }
            return true;
        }
    }
}
