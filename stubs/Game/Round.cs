// Stand-in for the host game's round, terminal and ship classes, which can't be had here. Only
// the members that the plugin calls; each RPC body makes the one plain state change its name says,
// and each patched RPC has a handler registered as Netcode's generated code registers it.
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public List<ulong> KickedClientIds = new();
    public UnlockablesList unlockablesList;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public Collider shipBounds, shipInnerRoomBounds;
    public Transform elevatorTransform, propsContainer;
    public Transform[] playerSpawnPositions = new Transform[0];
    public bool travellingToNewLevel, inShipPhase = true, shipIsLeaving, testRoomEnabled, allowLocalPlayerDeath = true, insideFactory;
    public float timeScale = 1f;

    void Awake() => Instance = this;

    public void KickPlayer(int playerObjToKick)
    {
        KickedClientIds.Add(allPlayerScripts[playerObjToKick].playerSteamId);
        NetworkManager.DisconnectClient(allPlayerScripts[playerObjToKick].actualClientId);
    }

    [ServerRpc(RequireOwnership = false)]
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        currentLevel = levels[levelID];
        Object.FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
    }

    [ServerRpc(RequireOwnership = false)]
    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount) => BuyShipUnlockableClientRpc(newGroupCreditsAmount, unlockableID);

    [ClientRpc]
    public void BuyShipUnlockableClientRpc(int newGroupCreditsAmount, int unlockableID = -1)
    {
        Object.FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
        if (unlockableID >= 0) unlockablesList.unlockables[unlockableID].hasBeenUnlockedByPlayer = true;
    }

    [ServerRpc(RequireOwnership = false)]
    public void ReturnUnlockableFromStorageServerRpc(int unlockableID)
    {
        unlockablesList.unlockables[unlockableID].inStorage = false;
        foreach (var placeable in Resources.FindObjectsOfTypeAll<PlaceableShipObject>())
            if (placeable.unlockableID == unlockableID) placeable.parentObject.gameObject.SetActive(true);
    }

    [ServerRpc(RequireOwnership = false)]
    public void StartGameServerRpc() => inShipPhase = false;

    [ServerRpc(RequireOwnership = false)]
    public void EndGameServerRpc(int playerClientId) => shipIsLeaving = true;

    [ServerRpc(RequireOwnership = false)]
    public void ManuallyEjectPlayersServerRpc()
    {
        foreach (var player in allPlayerScripts) player.isPlayerDead = true;
    }

    [ServerRpc(RequireOwnership = false)]
    public void Debug_EnableTestRoomServerRpc(bool enable) => testRoomEnabled = enable;

    [ServerRpc(RequireOwnership = false)]
    public void Debug_ToggleAllowDeathServerRpc() => allowLocalPlayerDeath = !allowLocalPlayerDeath;

    [ServerRpc(RequireOwnership = false)]
    public void Debug_ReviveAllPlayersServerRpc()
    {
        foreach (var player in allPlayerScripts) player.isPlayerDead = false;
    }

    [Rpc(SendTo.Everyone)]
    public void Debug_SyncSetTimeScaleRpc(float timeScale) => this.timeScale = timeScale;

    [Rpc(SendTo.Everyone)]
    public void SwitchIsInsideFactoryRpc(bool isInside) => insideFactory = isInside;

    protected override void __initializeRpcs()
    {
        __registerRpc(1001, __rpc_handler_1001, nameof(ChangeLevelServerRpc));
        __registerRpc(1002, __rpc_handler_1002, nameof(BuyShipUnlockableServerRpc));
        __registerRpc(1003, __rpc_handler_1003, nameof(BuyShipUnlockableClientRpc));
        __registerRpc(1004, __rpc_handler_1004, nameof(ReturnUnlockableFromStorageServerRpc));
        __registerRpc(1005, __rpc_handler_1005, nameof(StartGameServerRpc));
        __registerRpc(1006, __rpc_handler_1006, nameof(EndGameServerRpc));
        __registerRpc(1007, __rpc_handler_1007, nameof(ManuallyEjectPlayersServerRpc));
        __registerRpc(1008, __rpc_handler_1008, nameof(Debug_EnableTestRoomServerRpc));
        __registerRpc(1009, __rpc_handler_1009, nameof(Debug_ToggleAllowDeathServerRpc));
        __registerRpc(1010, __rpc_handler_1010, nameof(Debug_ReviveAllPlayersServerRpc));
        __registerRpc(1011, __rpc_handler_1011, nameof(Debug_SyncSetTimeScaleRpc));
        __registerRpc(1012, __rpc_handler_1012, nameof(SwitchIsInsideFactoryRpc));
    }

    static void __rpc_handler_1001(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int levelID);
        reader.ReadValueSafe(out int credits);
        ((StartOfRound)target).ChangeLevelServerRpc(levelID, credits);
    }

    static void __rpc_handler_1002(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int unlockableID);
        reader.ReadValueSafe(out int credits);
        ((StartOfRound)target).BuyShipUnlockableServerRpc(unlockableID, credits);
    }

    static void __rpc_handler_1003(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int credits);
        reader.ReadValueSafe(out int unlockableID);
        ((StartOfRound)target).BuyShipUnlockableClientRpc(credits, unlockableID);
    }

    static void __rpc_handler_1004(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int unlockableID);
        ((StartOfRound)target).ReturnUnlockableFromStorageServerRpc(unlockableID);
    }

    static void __rpc_handler_1005(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) =>
        ((StartOfRound)target).StartGameServerRpc();

    static void __rpc_handler_1006(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int playerClientId);
        ((StartOfRound)target).EndGameServerRpc(playerClientId);
    }

    static void __rpc_handler_1007(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) =>
        ((StartOfRound)target).ManuallyEjectPlayersServerRpc();

    static void __rpc_handler_1008(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool enable);
        ((StartOfRound)target).Debug_EnableTestRoomServerRpc(enable);
    }

    static void __rpc_handler_1009(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) =>
        ((StartOfRound)target).Debug_ToggleAllowDeathServerRpc();

    static void __rpc_handler_1010(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams) =>
        ((StartOfRound)target).Debug_ReviveAllPlayersServerRpc();

    static void __rpc_handler_1011(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out float timeScale);
        ((StartOfRound)target).Debug_SyncSetTimeScaleRpc(timeScale);
    }

    static void __rpc_handler_1012(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool isInside);
        ((StartOfRound)target).SwitchIsInsideFactoryRpc(isInside);
    }
}

public class StartMatchLever : NetworkBehaviour
{
    public InteractTrigger triggerScript;
    public bool leverHasBeenPulled;

    [ServerRpc(RequireOwnership = false)]
    public void PlayLeverPullEffectsServerRpc(bool leverPulled) => leverHasBeenPulled = leverPulled;

    [ClientRpc]
    public void CancelStartGameClientRpc() => leverHasBeenPulled = false;

    protected override void __initializeRpcs() => __registerRpc(2001, __rpc_handler_2001, nameof(PlayLeverPullEffectsServerRpc));

    static void __rpc_handler_2001(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool leverPulled);
        ((StartMatchLever)target).PlayLeverPullEffectsServerRpc(leverPulled);
    }
}

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
}

public class Terminal : NetworkBehaviour
{
    public int groupCredits, numberOfItemsInDropship;
    public bool useCreditsCooldown, hasWarrantyTicket;
    public int[] orderedItems = new int[0];
    public int vehicleInDropship = -1;
    public TerminalNodesList terminalNodes;
    public TMP_InputField screenText = new();
    public int textAdded;
    public TerminalNode currentNode;

    // The player typed a line and pressed enter.
    public void OnSubmit()
    {
        currentNode = ParsePlayerSentence();
        screenText.text = currentNode?.displayText ?? "";
        textAdded = 0;
    }

    /// <summary>
    /// This stub returns the same new node whatever was typed. The game's terminal parses the typed
    /// words into the matching node.
    /// </summary>
    public TerminalNode ParsePlayerSentence()
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = "[There was no action supplied with the word.]\n\n";
        return node;
    }

    [ServerRpc(RequireOwnership = false)]
    public void SyncGroupCreditsServerRpc(int newGroupCredits, int numItemsInShip) => groupCredits = newGroupCredits;

    [ServerRpc(RequireOwnership = false)]
    public void BuyItemsServerRpc(int[] boughtItems, int newGroupCredits, int numItemsInShip)
    {
        orderedItems = boughtItems;
        groupCredits = newGroupCredits;
    }

    [ServerRpc(RequireOwnership = false)]
    public void BuyVehicleServerRpc(int vehicleID, int newGroupCredits, bool useWarranty)
    {
        vehicleInDropship = vehicleID;
        groupCredits = newGroupCredits;
    }

    protected override void __initializeRpcs()
    {
        __registerRpc(3001, __rpc_handler_3001, nameof(SyncGroupCreditsServerRpc));
        __registerRpc(3002, __rpc_handler_3002, nameof(BuyItemsServerRpc));
        __registerRpc(3003, __rpc_handler_3003, nameof(BuyVehicleServerRpc));
    }

    static void __rpc_handler_3001(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int credits);
        reader.ReadValueSafe(out int items);
        ((Terminal)target).SyncGroupCreditsServerRpc(credits, items);
    }

    static void __rpc_handler_3002(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int[] boughtItems);
        reader.ReadValueSafe(out int credits);
        reader.ReadValueSafe(out int items);
        ((Terminal)target).BuyItemsServerRpc(boughtItems, credits, items);
    }

    static void __rpc_handler_3003(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int vehicleID);
        reader.ReadValueSafe(out int credits);
        reader.ReadValueSafe(out bool useWarranty);
        ((Terminal)target).BuyVehicleServerRpc(vehicleID, credits, useWarranty);
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int itemCost, shipUnlockableID = -1;
}

public class TerminalKeyword : ScriptableObject
{
    public TerminalNode specialKeywordResult;
    public CompatibleNoun[] compatibleNouns;
}

public class CompatibleNoun
{
    public TerminalNode result;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class SelectableLevel : ScriptableObject
{
    public int levelID;
    public string sceneName, PlanetName;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new();
}

public class UnlockableItem
{
    public string unlockableName;
    public bool canBeStored = true, inStorage, alreadyUnlocked, alwaysInStock, hasBeenUnlockedByPlayer, spawnPrefab = true;
    public TerminalNode shopSelectionNode;
    public GameObject prefabObject;
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public GameObject[] insideAINodes = new GameObject[0];

    void Awake() => Instance = this;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public readonly List<string> tipsShown = new();
    readonly HashSet<string> savedTips = new();

    void Awake() => Instance = this;

    // A tip saved under its key is shown once.
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        // Saved keys are held only in memory in this stub and last only as long as this
        // HUDManager. The game keeps them in its saved data, so they survive a restart.
        if (useSave && !savedTips.Add(prefsKey)) return;
        tipsShown.Add(headerText);
    }
}

public class ShipLights : NetworkBehaviour
{
    public bool areLightsOn = true;

    public void ToggleShipLights() => areLightsOn = !areLightsOn;
}

public class ShipTeleporter : NetworkBehaviour
{
}

public class AudioReverbPresets : MonoBehaviour
{
    public AudioReverbTrigger[] audioPresets = new AudioReverbTrigger[0];
}

public class AudioReverbTrigger : MonoBehaviour
{
    /// <summary>
    /// The body is empty in this stub, so nothing about the player or the audio changes. The game's
    /// method changes the reverb settings for the player.
    /// </summary>
    public void ChangeAudioReverbForPlayer(PlayerControllerB player)
    {
    }
}

public class EnemyAINestSpawnObject : MonoBehaviour
{
}

public enum ModdedState { NotModded, Modded }

public class ModdedCheck
{
    // Plugins are loaded, so the game lists its lobby as modded.
    public static ModdedState GetModdedState() => ModdedState.Modded;
}

namespace TMPro
{
    public class TMP_InputField
    {
        public string text = "";
    }
}
