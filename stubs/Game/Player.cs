// Stand-in for the host game's player, item, network and ship-building classes, which can't be
// had here. Only the members that the plugin calls; each RPC body makes the one plain state change
// its name says, and each patched RPC has a handler registered as Netcode's generated code does.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId, playerClientId, playerSteamId;
        public bool isPlayerControlled = true, isPlayerDead, isInHangarShipRoom, isInElevator, isInsideFactory;
        public bool isTypingChat, inTerminalMenu, isJumping;
        public float averageVelocity;
        public Vector3 velocityLastFrame;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot, currentlyHeldObjectServer;

        /// <summary>
        /// Update does nothing in this stub, while the game's player runs its movement and checks
        /// here every frame.
        /// </summary>
        void Update()
        {
        }

        /// <summary>
        /// Only the position is set in this stub; the rotation and the other arguments are ignored,
        /// whereas the game's method also applies the rotation when withRotation is set.
        /// </summary>
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true) =>
            transform.position = pos;

        [ServerRpc]
        public void GrabObjectServerRpc(NetworkObjectReference grabbedObject)
        {
            if (!grabbedObject.TryGet(out var obj)) return;
            currentlyHeldObjectServer = obj.GetComponentInChildren<GrabbableObject>();
            currentlyHeldObjectServer.playerHeldBy = this;
        }

        [ServerRpc]
        public void ThrowObjectServerRpc(NetworkObjectReference grabbedObject, bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, int floorYRot)
        {
            if (!grabbedObject.TryGet(out var obj)) return;
            var item = obj.GetComponentInChildren<GrabbableObject>();
            var floor = droppedInElevator ? StartOfRound.Instance.elevatorTransform : StartOfRound.Instance.propsContainer;
            item.transform.position = floor.TransformPoint(targetFloorPosition);
            (item.isInElevator, item.isInShipRoom, item.playerHeldBy, currentlyHeldObjectServer) = (droppedInElevator, droppedInShipRoom, null, null);
        }

        [ServerRpc]
        public void PlaceObjectServerRpc(NetworkObjectReference grabbedObject, NetworkObjectReference parentObject, Vector3 placePositionOffset, bool matchRotationOfParent)
        {
            if (!grabbedObject.TryGet(out var obj) || !parentObject.TryGet(out var parent)) return;
            var item = obj.GetComponentInChildren<GrabbableObject>();
            item.transform.parent = parent.transform;
            item.transform.position = parent.transform.TransformPoint(placePositionOffset);
            (item.playerHeldBy, currentlyHeldObjectServer) = (null, null);
        }

        [Rpc(SendTo.Everyone)]
        public void UpdatePlayerPositionRpc(Vector3 newPos) => transform.position = newPos;

        [Rpc(SendTo.Everyone)]
        public void PlayerJumpRpc() => isJumping = true;

        protected override void __initializeRpcs()
        {
            __registerRpc(4001, __rpc_handler_4001, nameof(GrabObjectServerRpc));
            __registerRpc(4002, __rpc_handler_4002, nameof(ThrowObjectServerRpc));
            __registerRpc(4003, __rpc_handler_4003, nameof(PlaceObjectServerRpc));
            __registerRpc(4004, __rpc_handler_4004, nameof(UpdatePlayerPositionRpc));
            __registerRpc(4005, __rpc_handler_4005, nameof(PlayerJumpRpc));
        }

        static void __rpc_handler_4001(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out NetworkObjectReference grabbedObject);
            ((PlayerControllerB)target).GrabObjectServerRpc(grabbedObject);
        }

        static void __rpc_handler_4002(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out NetworkObjectReference grabbedObject);
            reader.ReadValueSafe(out bool droppedInElevator);
            reader.ReadValueSafe(out bool droppedInShipRoom);
            reader.ReadValueSafe(out Vector3 targetFloorPosition);
            reader.ReadValueSafe(out int floorYRot);
            ((PlayerControllerB)target).ThrowObjectServerRpc(grabbedObject, droppedInElevator, droppedInShipRoom, targetFloorPosition, floorYRot);
        }

        static void __rpc_handler_4003(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out NetworkObjectReference grabbedObject);
            reader.ReadValueSafe(out NetworkObjectReference parentObject);
            reader.ReadValueSafe(out Vector3 placePositionOffset);
            reader.ReadValueSafe(out bool matchRotationOfParent);
            ((PlayerControllerB)target).PlaceObjectServerRpc(grabbedObject, parentObject, placePositionOffset, matchRotationOfParent);
        }

        static void __rpc_handler_4004(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out Vector3 newPos);
            ((PlayerControllerB)target).UpdatePlayerPositionRpc(newPos);
        }

        static void __rpc_handler_4005(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) =>
            ((PlayerControllerB)target).PlayerJumpRpc();
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public bool disableSteam, gameHasStarted;

    void Awake() => Instance = this;

    // Netcode's approval callback once the host starts.
    public void StartHost()
    {
        NetworkManager.Singleton.StartHost();
        NetworkManager.Singleton.ConnectionApprovalCallback = ConnectionApproval;
    }

    /// <summary>
    /// This stub approves every request and always creates a player object. The game's callback
    /// checks each request first and can refuse it, for example for a kicked player.
    /// </summary>
    void ConnectionApproval(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        response.Approved = true;
        response.CreatePlayerObject = true;
    }
}

public class Item : ScriptableObject
{
    public string itemName;
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isInShipRoom, isInFactory, isInElevator;
    public int scrapValue;
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
}

public class RagdollGrabbableObject : GrabbableObject { }
public class ClipboardItem : GrabbableObject { }
public class KeyItem : GrabbableObject { }
public class WhoopieCushionItem : GrabbableObject { }
public class StunGrenadeItem : GrabbableObject { }

public class AutoParentToShip : MonoBehaviour
{
    public bool disableObject;
}

public class PlaceableShipObject : MonoBehaviour
{
    public int unlockableID;
    public AutoParentToShip parentObject;
    public Transform mainMesh;
    public Collider placeObjectCollider;
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance;
    public bool InBuildMode;
    public Transform ghostObject;
    PlaceableShipObject placingObject;
    Collider[] collidersInPlacingObject;

    void Awake() => Instance = this;

    public void CancelBuildMode(bool cancel = true)
    {
        InBuildMode = false;
        placingObject = null;
    }

    // The ghost starts where the placed object stands, turned as it is.
    void CreateGhostObjectAndHighlight()
    {
        ghostObject ??= new GameObject("GhostObject").transform;
        ghostObject.position = placingObject.parentObject.transform.position;
        ghostObject.eulerAngles = placingObject.parentObject.transform.eulerAngles;
    }

    [ServerRpc(RequireOwnership = false)]
    public void PlaceShipObjectServerRpc(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef, int playerWhoMoved)
    {
        if (!objectRef.TryGet(out var obj)) return;
        obj.transform.position = newPosition;
        obj.transform.eulerAngles = newRotation;
    }

    [ServerRpc(RequireOwnership = false)]
    public void StoreObjectServerRpc(NetworkObjectReference objectRef, int playerWhoStored)
    {
        if (!objectRef.TryGet(out var obj)) return;
        var placeable = obj.GetComponentInChildren<PlaceableShipObject>();
        StartOfRound.Instance.unlockablesList.unlockables[placeable.unlockableID].inStorage = true;
        obj.gameObject.SetActive(false);
    }

    protected override void __initializeRpcs()
    {
        __registerRpc(5001, __rpc_handler_5001, nameof(PlaceShipObjectServerRpc));
        __registerRpc(5002, __rpc_handler_5002, nameof(StoreObjectServerRpc));
    }

    static void __rpc_handler_5001(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out Vector3 newPosition);
        reader.ReadValueSafe(out Vector3 newRotation);
        reader.ReadValueSafe(out NetworkObjectReference objectRef);
        reader.ReadValueSafe(out int playerWhoMoved);
        ((ShipBuildModeManager)target).PlaceShipObjectServerRpc(newPosition, newRotation, objectRef, playerWhoMoved);
    }

    static void __rpc_handler_5002(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out NetworkObjectReference objectRef);
        reader.ReadValueSafe(out int playerWhoStored);
        ((ShipBuildModeManager)target).StoreObjectServerRpc(objectRef, playerWhoStored);
    }
}
