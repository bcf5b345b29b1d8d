/*
 * Harmony prefixes that vet item and round RPCs received by the host. Each handler first asks
 * RpcGuard.IsRemote, so a call with no remote sender runs the vanilla method untouched. A prefix
 * returning false skips the vanilla RPC body, and Security.Punish also bans and disconnects the
 * sender. Grabs work differently: a rejected grab clears the object reference but still returns
 * true, so vanilla runs with nothing to pick up. Throws may have their ref arguments rewritten
 * before vanilla sees them, and credit amounts in level changes and purchases go through
 * RpcGuard.CreditsValid.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using Unity.Netcode;
using UnityEngine;

namespace AntiHacker.Patches
{
    [HarmonyPatch(typeof(PlayerControllerB))]
    internal class PlayerItemRpcGuard
    {
        /// <summary>
        /// In world units, compared with the straight-line distance between player and item: an
        /// item 20 units away is refused, one 15 units away is allowed.
        /// </summary>
        private const float MaxGrabDistance = 15f;

        /// <summary>Ragdolls, clipboards and sticky notes are never locked.</summary>
        private static bool IsExemptFromShipScrapLock(GrabbableObject grabbable)
        {
            // A null item counts as exempt, so the lock never blocks on it.
            if (grabbable == null) return true;
            if (grabbable is RagdollGrabbableObject || grabbable is ClipboardItem) return true;
            // The case-insensitive name test also catches items with those words in their names
            // that are not of the two checked types.
            var n = grabbable.name;
            if (!string.IsNullOrEmpty(n) &&
                (n.IndexOf("Clipboard", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 n.IndexOf("StickyNote", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 n.IndexOf("Ragdoll", StringComparison.OrdinalIgnoreCase) >= 0))
                return true;
            return false;
        }

        [HarmonyPatch("GrabObjectServerRpc")]
        [HarmonyPrefix]
        private static bool GrabObject(PlayerControllerB __instance, ref NetworkObjectReference grabbedObject)
        {
            if (!RpcGuard.IsRemote(out ulong sender)) return true;
            // Unresolvable grab references go on to vanilla unchanged here, whereas throws and
            // places below drop them.
            if (!grabbedObject.TryGet(out NetworkObject netObj) || netObj == null) return true;
            var grabbable = netObj.GetComponentInChildren<GrabbableObject>();
            if (grabbable == null) return true;

            // Distance check — kills the remote-grab family.
            float dist = Vector3.Distance(__instance.transform.position, grabbable.transform.position);
            if (dist > MaxGrabDistance)
            {
                Plugin.Log.LogWarning($"AntiHacker: blocked client {sender} from grabbing '{grabbable.name}' from {dist:F1}m away");
                return RpcGuard.RejectGrab(ref grabbedObject);
            }

            // Ship scrap stays locked until the Company moon; all ship-room grabs are rate-limited.
            if (grabbable.isInShipRoom && !RpcGuard.IsCompanyMoon())
            {
                // Only items with a positive scrap value are locked, so zero-value ship objects
                // still go on to the rate limit.
                if (Plugin.Instance.LockShipScrapUntilCompany.Value &&
                    grabbable.scrapValue > 0 &&
                    !IsExemptFromShipScrapLock(grabbable))
                    return RpcGuard.RejectGrab(ref grabbedObject);

                // Math.Max turns a config value of 0 or below into 1. With 3 per second, the
                // fourth ship grab inside one second is refused. Rejected attempts are still
                // recorded in the window, so a sender who keeps spamming stays limited.
                int maxPerSec = Math.Max(1, Plugin.Instance.MaxShipGrabsPerSecond.Value);
                if (RpcGuard.ShipGrabRateLimited(sender, maxPerSec, out int grabsInWindow))
                {
                    Plugin.Log.LogWarning($"AntiHacker: rate-limited client {sender} grabbing ship object '{grabbable.name}' ({grabsInWindow}/{maxPerSec} per sec)");
                    return RpcGuard.RejectGrab(ref grabbedObject);
                }
            }
            return true;
        }

        [HarmonyPatch("ThrowObjectServerRpc")]
        [HarmonyPrefix]
        private static bool ThrowObject(
            PlayerControllerB __instance,
            NetworkObjectReference grabbedObject,
            ref bool droppedInElevator,
            ref bool droppedInShipRoom,
            ref Vector3 targetFloorPosition)
        {
            if (!RpcGuard.IsRemote(out ulong sender)) return true;
            // An unresolvable reference here skips vanilla entirely, without punishment.
            if (!grabbedObject.TryGet(out NetworkObject netObj) || netObj == null) return false;
            var grabbed = netObj.GetComponentInChildren<GrabbableObject>();
            if (grabbed == null) return false;

            // Dropped/thrown item must be the one the player is actually holding.
            if (__instance.currentlyHeldObjectServer != grabbed && grabbed.playerHeldBy != __instance)
            {
                // Claiming that an unheld ship item was dropped outside the ship room is punished;
                // other unheld throws are only dropped with a warning.
                if (grabbed.isInShipRoom && !droppedInShipRoom)
                {
                    Security.Punish(sender, $"ThrowObjectServerRpc on unheld ship item '{grabbed.name}' with droppedInShipRoom={droppedInShipRoom}");
                    return false;
                }
                Plugin.Log.LogWarning($"AntiHacker: dropped ThrowObjectServerRpc from client {sender} for unheld item '{grabbed.name}'");
                return false;
            }

            // NaN or infinite coordinates are punished before any transform math uses them.
            if (!RpcGuard.IsFinite(targetFloorPosition))
            {
                Security.Punish(sender, $"ThrowObjectServerRpc with non-finite position {targetFloorPosition}");
                return false;
            }

            var sor = StartOfRound.Instance;
            // targetFloorPosition is local to the elevator when droppedInElevator is set and to
            // the props container otherwise; a missing parent leaves it treated as a world
            // position.
            Transform parent = droppedInElevator ? sor?.elevatorTransform : sor?.propsContainer;
            Vector3 worldTarget = parent != null ? parent.TransformPoint(targetFloorPosition) : targetFloorPosition;
            // The ship-flag correction is considered only when the player is in the ship room or
            // the item already is.
            if (__instance.isInHangarShipRoom || grabbed.isInShipRoom)
            {
                // Drops that land inside the ship room must carry the ship flags.
                if (RpcGuard.InsideShipInnerRoom(worldTarget))
                {
                    // InsideShipInnerRoom pads the room bounds, so a point just past its walls
                    // still counts; a landing inside needs both flags true, or they are forced.
                    if (!droppedInShipRoom || !droppedInElevator)
                    {
                        Plugin.Log.LogWarning($"AntiHacker: client {sender} dropped '{grabbed.name}' inside ship room with droppedInShipRoom={droppedInShipRoom}; forcing ship flags true");
                        // Rewrite local-space target so the world position stays under the ship.
                        if (!droppedInElevator)
                        {
                            // The local frame switches from the props container to the elevator,
                            // so the target is recomputed in elevator space from the same world
                            // point and the landing spot stays put. Without an elevator transform
                            // the old value is kept.
                            if (sor?.elevatorTransform != null)
                                targetFloorPosition = sor.elevatorTransform.InverseTransformPoint(worldTarget);
                        }
                        // These writes go through ref parameters, so vanilla receives the
                        // corrected flags.
                        droppedInElevator = true;
                        droppedInShipRoom = true;
                    }
                }
            }
            return true;
        }

        [HarmonyPatch("PlaceObjectServerRpc")]
        [HarmonyPrefix]
        private static bool PlaceObject(
            PlayerControllerB __instance,
            NetworkObjectReference grabbedObject,
            NetworkObjectReference parentObject,
            Vector3 placePositionOffset)
        {
            if (!RpcGuard.IsRemote(out ulong sender)) return true;
            if (!grabbedObject.TryGet(out NetworkObject gNet) || gNet == null) return false;
            var item = gNet.GetComponentInChildren<GrabbableObject>();
            if (item == null) return false;

            // The holding rule is the same as for throws, but here any unheld ship item is
            // punished, with no further conditions.
            if (__instance.currentlyHeldObjectServer != item && item.playerHeldBy != __instance)
            {
                if (item.isInShipRoom)
                {
                    Security.Punish(sender, $"PlaceObjectServerRpc on unheld ship item '{item.name}'");
                    return false;
                }
                Plugin.Log.LogWarning($"AntiHacker: dropped PlaceObjectServerRpc from client {sender} for unheld item '{item.name}'");
                return false;
            }

            // The parent must resolve and the offset must be finite; failing either one is
            // punished.
            if (!RpcGuard.IsFinite(placePositionOffset) ||
                !parentObject.TryGet(out NetworkObject pNet) || pNet == null)
            {
                Security.Punish(sender, $"PlaceObjectServerRpc with invalid parentObject or offset {placePositionOffset}");
                return false;
            }
            // Parenting an item onto an enemy nest is never legitimate.
            if (pNet.GetComponent<EnemyAINestSpawnObject>() != null ||
                pNet.GetComponentInChildren<EnemyAINestSpawnObject>() != null)
            {
                Security.Punish(sender, $"PlaceObjectServerRpc parenting '{item.name}' onto EnemyAINestSpawnObject");
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(StartOfRound))]
    internal class StartOfRoundRpcGuard
    {
        [HarmonyPatch("ChangeLevelServerRpc")]
        [HarmonyPrefix]
        private static bool ChangeLevel(StartOfRound __instance, int levelID, int newGroupCreditsAmount)
        {
            if (!RpcGuard.IsRemote(out ulong sender)) return true;
            // levelID must index into levels, so -1 or levels.Length is punished before the credit
            // check.
            if (levelID < 0 || levelID >= __instance.levels.Length)
            {
                Security.Punish(sender, $"ChangeLevelServerRpc with invalid level {levelID}");
                return false;
            }
            // With a valid level, acceptance depends only on the credit amount the client
            // supplied.
            return RpcGuard.CreditsValid(sender, newGroupCreditsAmount, "ChangeLevelServerRpc");
        }

        [HarmonyPatch("BuyShipUnlockableServerRpc")]
        [HarmonyPrefix]
        private static bool BuyUnlockable(StartOfRound __instance, int unlockableID, int newGroupCreditsAmount)
        {
            if (!RpcGuard.IsRemote(out ulong sender)) return true;
            // The same index rule applies, against the unlockables list.
            if (unlockableID < 0 || unlockableID >= __instance.unlockablesList.unlockables.Count)
            {
                Security.Punish(sender, $"BuyShipUnlockableServerRpc with invalid id {unlockableID}");
                return false;
            }
            return RpcGuard.CreditsValid(sender, newGroupCreditsAmount, "BuyShipUnlockableServerRpc");
        }

        [HarmonyPatch("ReturnUnlockableFromStorageServerRpc")]
        [HarmonyPrefix]
        private static bool ReturnUnlockable(StartOfRound __instance, int unlockableID)
        {
            if (!RpcGuard.IsRemote(out ulong sender)) return true;
            // Only the index rule applies here; there is no credit check.
            if (unlockableID < 0 || unlockableID >= __instance.unlockablesList.unlockables.Count)
            {
                Security.Punish(sender, $"ReturnUnlockableFromStorageServerRpc with invalid id {unlockableID}");
                return false;
            }
            return true;
        }

        // Lever actions from clients are only allowed when configured; local calls pass through.
        [HarmonyPatch("StartGameServerRpc")]
        [HarmonyPrefix]
        private static bool StartGame() => AllowLever();

        [HarmonyPatch("EndGameServerRpc")]
        [HarmonyPrefix]
        private static bool EndGame() => AllowLever();

        [HarmonyPatch("ManuallyEjectPlayersServerRpc")]
        [HarmonyPrefix]
        private static bool Eject() => AllowLever();

        /// <summary>
        /// Remote lever calls are dropped, without punishment, unless AllowClientStartEnd is on;
        /// host calls always pass.
        /// </summary>
        private static bool AllowLever()
        {
            if (!RpcGuard.IsRemote(out ulong sender)) return true;
            return Plugin.Instance.AllowClientStartEnd.Value;
        }

        // Debug RPCs are never legitimate from clients.
        [HarmonyPatch("Debug_EnableTestRoomServerRpc")]
        [HarmonyPrefix]
        private static bool DebugTestRoom() => DebugBlock("Debug_EnableTestRoomServerRpc");

        [HarmonyPatch("Debug_ToggleAllowDeathServerRpc")]
        [HarmonyPrefix]
        private static bool DebugDeath() => DebugBlock("Debug_ToggleAllowDeathServerRpc");

        [HarmonyPatch("Debug_ReviveAllPlayersServerRpc")]
        [HarmonyPrefix]
        private static bool DebugRevive() => DebugBlock("Debug_ReviveAllPlayersServerRpc");

        /// <summary>
        /// Every remote caller of these debug RPCs is punished, while local calls run vanilla.
        /// </summary>
        private static bool DebugBlock(string name)
        {
            if (!RpcGuard.IsRemote(out ulong sender)) return true;
            Security.Punish(sender, name + " called by a client");
            return false;
        }
    }
}
