/*
 * A BepInEx plugin that wires host-side protection into the game and adds local hotkeys. Awake
 * binds every config entry, builds the ban list through Security.Init, applies the Harmony
 * patches, and subscribes to Steam lobby join and leave events that feed Security.PendingJoins. A
 * prefix/finalizer pair on Netcode's internal RPC handler sets Security.CurrentSender only while
 * an RPC is being handled. Update polls the recovery key, and DoUpdate handles teleport, lights,
 * terminal store/unstore, item unstore and ghost rotation. The static fields carry the cached
 * terminal and build-mode state between frames.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Steamworks;
using Steamworks.Data;
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;
using System.Collections.Generic;
using System.Linq;

namespace AntiHacker
{
    /// <summary>
    /// AntiHacker plugin entry point. Combines the kick/ban security
    /// tool with contextual hotkeys (teleport / lights / terminal move...).
    /// Awake sets Instance first, because Security reads both config entries through
    /// Plugin.Instance.
    /// </summary>
    [BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID is both the BepInEx plugin id and the Harmony instance id, so every patch
        /// applied here is grouped under it.
        /// </summary>
        public const string PLUGIN_GUID = "com.pritano.antihacker";
        public const string PLUGIN_NAME = "AntiHacker";
        public const string PLUGIN_VERSION = "2.0.3";
        /// <summary>
        /// Static handles let static code such as DoUpdate and Security reach the config and logger
        /// without a plugin reference; both stay null until Awake runs.
        /// </summary>
        public static Plugin Instance;
        public static ManualLogSource Log;

        /// <summary>
        /// Kept as a field so PatchRpcSenderTracking can add a manual patch on the same Harmony
        /// instance after PatchAll.
        /// </summary>
        Harmony harmony;

        // Security config
        public ConfigEntry<bool> PersistKickList;
        public ConfigEntry<bool> ForceVanillaLobby;
        public ConfigEntry<string> ExtraBlacklist;
        public ConfigEntry<bool> AllowClientStartEnd;
        public ConfigEntry<Key> RecoveryKey;
        public ConfigEntry<bool> RotationTipEveryTime;

        // Hotkeys
        public ConfigEntry<bool> EnableMoneyCommand;
        public ConfigEntry<bool> LockShipScrapUntilCompany;
        public ConfigEntry<int> MaxShipGrabsPerSecond;
        public ConfigEntry<bool> EnableTeleport;
        public ConfigEntry<Key> TeleportKey;
        public ConfigEntry<Key> LightSwitchKey;
        public ConfigEntry<Key> MoveTerminalKey;
        public ConfigEntry<Key> UnstoreKey;

        // Terminal placement assist
        static UnityEngine.Vector3 defaultTerminalPos = UnityEngine.Vector3.zero;
        static UnityEngine.Vector3 defaultTerminalRot = UnityEngine.Vector3.zero;
        /// <summary>
        /// Set once and never reset, so a later re-discovery of the terminal cannot overwrite the
        /// first recorded pose with a moved one.
        /// </summary>
        static bool defaultTerminalSet = false;
        /// <summary>
        /// Build-mode state from the previous DoUpdate call, so the rotation tip fires only on the
        /// false-to-true edge.
        /// </summary>
        static bool wasInBuildMode = false;
        /// <summary>
        /// While this is null, DoUpdate searches for the terminal again on every call.
        /// </summary>
        static PlaceableShipObject cachedTerminalPlaceable = null;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // ---- Security config ----
            PersistKickList = Config.Bind(PLUGIN_NAME, "PersistKickList", true,
                "If true, the kick list will persist across game sessions. " +
                "If false, it will reset every time you close the game.");

            ForceVanillaLobby = Config.Bind(PLUGIN_NAME, "ForceVanillaLobby", false,
                "If true, explicitly forces your server to appear in the vanilla server list, " +
                "bypassing the automatic check for other mods.");

            // Read only when Security.Init runs. Entries are split on comma, semicolon or space,
            // and anything that does not parse as a ulong is dropped.
            ExtraBlacklist = Config.Bind(PLUGIN_NAME, "ExtraBlacklist", "",
                "Extra Steam IDs (comma separated) to ban. " +
                "A built-in blacklist of known hackers is always active.");

            AllowClientStartEnd = Config.Bind(PLUGIN_NAME, "AllowClientStartEnd", true,
                "If false, only the host may pull the start/end lever (client attempts are ignored, not banned).");

            // Update polls this key for every player. RepairShip itself refuses when the local
            // game is not the host.
            RecoveryKey = Config.Bind(PLUGIN_NAME, "RecoveryKey", Key.F9,
                "Host only: press to clear a stuck ship travel lock (left behind by a failed ChangeLevel exploit).");

            EnableMoneyCommand = Config.Bind(PLUGIN_NAME, "EnableMoneyCommand", false,
                "If true, the host can use the 'money' terminal command to set or adjust group credits. " +
                "Disabled by default; only intended for repairing credits tampered with by hackers.");

            LockShipScrapUntilCompany = Config.Bind(PLUGIN_NAME, "LockShipScrapUntilCompany", true,
                "If true, remote clients cannot pick up items with a scrap value (scrapValue > 0) once they " +
                "are inside the ship, unless the ship is at the Company Building (71 Gordion) to sell.");

            MaxShipGrabsPerSecond = Config.Bind(PLUGIN_NAME, "MaxShipGrabsPerSecond", 3,
                "Maximum number of ship objects (isInShipRoom) a remote client can grab per second before " +
                "grabs are blocked (and extreme spam is auto-banned).");

            RotationTipEveryTime = Config.Bind("Hotkeys", "RotationTipEveryTime", false,
                "If true, the rotation hint popup shows every time you start moving an object. " +
                "If false, it shows only once.");

            // ---- Hotkeys ----
            EnableTeleport = Config.Bind("Hotkeys", "EnableTeleport", false,
                "Whether the F5 contextual teleport function is enabled. " +
                "Disabled by default; only intended for resolving issues caused by hackers.");
            TeleportKey = Config.Bind("Hotkeys", "TeleportKey", Key.F5,
                "Hotkey to teleport. Contextual based on if you are in the ship.");
            LightSwitchKey = Config.Bind("Hotkeys", "LightSwitchKey", Key.F7,
                "Hotkey to toggle the ship lights.");
            MoveTerminalKey = Config.Bind("Hotkeys", "MoveTerminalKey", Key.F8,
                "Hotkey to store/unstore the terminal.");
            UnstoreKey = Config.Bind("Hotkeys", "UnstoreKey", Key.F6,
                "Hotkey to unstore the first item in storage and enter build mode.");

            // ---- Init security state ----
            Security.Init();

            // Apply all Harmony patches declared via [HarmonyPatch]
            harmony = new Harmony(PLUGIN_GUID);
            // Attribute-declared patches go in first; the RPC sender patch and the guard hooks
            // below are added by hand afterwards.
            harmony.PatchAll();
            // Track which client sent each RPC
            PatchRpcSenderTracking();
            Patches.BatchGuard.Hook();
            Patches.LengthGuard.HookAll();

            // ---- Lobby join listener ----
            SteamMatchmaking.OnLobbyMemberJoined += OnLobbyMemberJoined;
            SteamMatchmaking.OnLobbyMemberLeave += OnLobbyMemberLeave;

            Log.LogInfo($"Plugin {PLUGIN_NAME} v{PLUGIN_VERSION} is loaded!");
        }

        void OnDestroy()
        {
            // The handlers are static methods, so without unsubscribing the events would keep
            // calling them after the plugin is destroyed.
            SteamMatchmaking.OnLobbyMemberJoined -= OnLobbyMemberJoined;
            SteamMatchmaking.OnLobbyMemberLeave -= OnLobbyMemberLeave;
        }

        /// <summary>Record joiners and log whether they are banned.</summary>
        static void OnLobbyMemberJoined(Lobby lobby, Friend friend)
        {
            // The join time is stored in realtimeSinceStartup seconds. Security.PurgePending drops
            // entries older than 120 s, and a re-join overwrites the old timestamp.
            var id = friend.Id.Value;
            Security.PendingJoins[id] = Time.realtimeSinceStartup;
            // Only logs the ban state; nothing is refused here.
            Log.LogInfo($"AntiHacker: lobby join {id}" + (Security.IsBanned(id) ? " (BANNED)" : ""));
        }

        static void OnLobbyMemberLeave(Lobby lobby, Friend friend)
        {
            // Removing an ID that is not present is a no-op, so leave events for members who never
            // triggered a join are harmless.
            Security.PendingJoins.Remove(friend.Id.Value);
        }

        // ------------------------------------------------------------------
        // RPC sender tracking
        // ------------------------------------------------------------------
        void PatchRpcSenderTracking()
        {
            try
            {
                // Looked up by name because the type is not public in Netcode. Any exception from
                // the lookup or from patching is logged, and sender tracking then stays off while
                // the rest of the plugin runs.
                var rpcMessageHelpers = AccessTools.TypeByName("Unity.Netcode.RpcMessageHelpers");
                var handle = AccessTools.Method(rpcMessageHelpers, "Handle");
                // The finalizer runs even when Handle throws, so CurrentSender is cleared after
                // every handled RPC, not only after successful ones.
                harmony.Patch(handle,
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(HandlePrefix)),
                    finalizer: new HarmonyMethod(typeof(Plugin), nameof(HandleFinalizer)));
            }
            catch (System.Exception e)
            {
                Log.LogError($"Failed to patch RpcMessageHelpers.Handle: {e}");
            }
        }

        /// <summary>
        /// Harmony binds this argument by name and type to Handle's own parameter, so the name
        /// rpcParams and the by-ref __RpcParams type must match it.
        /// </summary>
        static void HandlePrefix(ref Unity.Netcode.__RpcParams rpcParams)
        {
            try
            {
                Security.CurrentSender = rpcParams.Server.Receive.SenderClientId;
            }
            catch
            {
                // On any failure the sender is left unknown (null) rather than keeping the
                // previous RPC's sender.
                Security.CurrentSender = null;
            }
        }

        /// <summary>
        /// Returning __exception unchanged lets Handle's original exception, if any, keep
        /// propagating; a null return would swallow it.
        /// </summary>
        static System.Exception HandleFinalizer(System.Exception __exception)
        {
            Security.CurrentSender = null;
            return __exception;
        }

        // ------------------------------------------------------------------
        // Recovery key (host only) - clears a stuck travel lock
        // ------------------------------------------------------------------
        void Update()
        {
            // Keyboard.current is null when no keyboard is present. The StartOfRound check keeps
            // the key inactive outside a loaded game.
            var kb = Keyboard.current;
            if (kb == null || StartOfRound.Instance == null) return;
            if (kb[RecoveryKey.Value].wasPressedThisFrame)
                RepairShip();
        }

        /// <summary>Host-only manual recovery.</summary>
        public static string RepairShip()
        {
            // Every branch returns a status message instead of throwing, so the same method serves
            // both the hotkey and any caller that shows the text.
            var sor = StartOfRound.Instance;
            if (sor == null || !sor.IsHost)
                return "Only the host can repair the ship.";
            if (!sor.travellingToNewLevel)
            {
                Log.LogInfo($"AntiHacker: ship is not stuck travelling, nothing to repair.");
                return "Ship is not stuck; nothing to repair.";
            }
            Log.LogWarning($"AntiHacker: clearing stuck travellingToNewLevel flag");
            // Clearing the flag alone is not enough. The lever's trigger is made interactable
            // again and the terminal's credits cooldown is cleared, and each of these steps is
            // skipped if its object is not found.
            sor.travellingToNewLevel = false;
            var lever = Object.FindObjectOfType<StartMatchLever>();
            if (lever != null && lever.triggerScript != null)
                lever.triggerScript.interactable = true;
            var terminal = Object.FindObjectOfType<Terminal>();
            if (terminal != null) terminal.useCreditsCooldown = false;
            return "Ship repaired: travel lock cleared, lever re-enabled.";
        }

        // ------------------------------------------------------------------
        // Rotation hint tip
        // ------------------------------------------------------------------
        static void ShowRotationTip()
        {
            if (HUDManager.Instance == null) return;
            // dontRemind is the inverse of RotationTipEveryTime, and the last DisplayTip argument
            // is the key under which the tip is recorded.
            var dontRemind = !Plugin.Instance.RotationTipEveryTime.Value;
            HUDManager.Instance.DisplayTip("MOVING OBJECTS",
                "Arrow keys: rotate 90 degrees\nEnd: reset rotation (fixes flipped objects)",
                isWarning: false, dontRemind, "LC_AntiHackerRotateTip");
        }

        // ------------------------------------------------------------------
        // DoUpdate, called from PlayerControllerB.Update patch (local player only)
        // ------------------------------------------------------------------
        public static void DoUpdate()
        {
            // DoUpdate returns early when there is no keyboard or no local player yet, so none of
            // the hotkeys run before a player exists.
            if (Keyboard.current == null) return;

            if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController == null) return;
            var localPlayer = GameNetworkManager.Instance.localPlayerController;

            // Don't consume hotkeys while typing in chat or terminal
            if (localPlayer.isTypingChat || localPlayer.inTerminalMenu || localPlayer.isPlayerDead)
            {
                return;
            }

            // Cache default terminal position
            if (cachedTerminalPlaceable == null && StartOfRound.Instance != null && StartOfRound.Instance.unlockablesList != null)
            {
                int termID = -1;
                for (int i = 0; i < StartOfRound.Instance.unlockablesList.unlockables.Count; i++)
                {
                    if (StartOfRound.Instance.unlockablesList.unlockables[i].unlockableName == "Terminal")
                    {
                        termID = i;
                        break;
                    }
                }

                if (termID != -1)
                {
                    var allPlaceables = Resources.FindObjectsOfTypeAll<PlaceableShipObject>();
                    foreach (var p in allPlaceables)
                    {
                        if (p.unlockableID == termID)
                        {
                            cachedTerminalPlaceable = p;
                            break;
                        }
                    }
                }

                // The pose is recorded from the parent object when the terminal is first found,
                // before any F8 move, and the F8 unstore path later restores it.
                if (cachedTerminalPlaceable != null && !defaultTerminalSet)
                {
                    defaultTerminalPos = cachedTerminalPlaceable.parentObject.transform.position;
                    defaultTerminalRot = cachedTerminalPlaceable.parentObject.transform.eulerAngles;
                    defaultTerminalSet = true;
                    Log.LogInfo($"Terminal default position recorded: {defaultTerminalPos} | Rotation: {defaultTerminalRot}");
                }
            }

            // F5 - Contextual Teleport
            try
            {
                if (Instance.EnableTeleport.Value && Keyboard.current[Instance.TeleportKey.Value].wasPressedThisFrame)
                {
                    // The teleporter array is used only for the log count.
                    var teleporters = Object.FindObjectsOfType<ShipTeleporter>();
                    Log.LogInfo($"F5 triggered! Found {teleporters.Length} teleporters.");

                    // The player's current location selects the direction. From inside the ship,
                    // the player goes to a random inside AI node. From anywhere else, the player
                    // goes to the ship's first spawn point.
                    if (localPlayer.isInHangarShipRoom)
                    {
                        if (RoundManager.Instance.insideAINodes != null && RoundManager.Instance.insideAINodes.Length > 0)
                        {
                            // Random.Range with int arguments excludes the upper bound. With 5
                            // nodes the index is 0 to 4.
                            var insideNodePosition = RoundManager.Instance.insideAINodes[UnityEngine.Random.Range(0, RoundManager.Instance.insideAINodes.Length)].transform.position;

                            // The location flags and velocity are reset before TeleportPlayer, so
                            // the player state already says factory when the move happens.
                            localPlayer.isInElevator = false;
                            localPlayer.isInHangarShipRoom = false;
                            localPlayer.isInsideFactory = true;
                            localPlayer.averageVelocity = 0f;
                            localPlayer.velocityLastFrame = UnityEngine.Vector3.zero;
                            localPlayer.TeleportPlayer(insideNodePosition, false, 0f, false, true);

                            AudioReverbPresets audio = Object.FindObjectOfType<AudioReverbPresets>();
                            // The length check guards index 2; without it a shorter preset array
                            // would throw and be caught below.
                            if (audio != null && audio.audioPresets.Length > 2)
                                audio.audioPresets[2].ChangeAudioReverbForPlayer(localPlayer);

                            // Held items get location flags matching the player's new position, so
                            // they are treated as being in the factory rather than the ship.
                            for (int i = 0; i < localPlayer.ItemSlots.Length; i++)
                            {
                                if (localPlayer.ItemSlots[i] != null)
                                {
                                    localPlayer.ItemSlots[i].isInFactory = true;
                                    localPlayer.ItemSlots[i].isInShipRoom = false;
                                }
                            }
                            if (localPlayer.ItemOnlySlot != null)
                            {
                                localPlayer.ItemOnlySlot.isInFactory = true;
                                localPlayer.ItemOnlySlot.isInShipRoom = false;
                            }

                            Log.LogInfo("Standalone Inverse Teleport triggered and synced!");
                        }
                        else
                        {
                            Log.LogWarning("No AI nodes available yet to teleport to!");
                        }
                    }
                    else
                    {
                        AudioReverbPresets audio = Object.FindObjectOfType<AudioReverbPresets>();
                        // The mirror of the inside branch. It applies preset 3, marks the player
                        // as in the ship, and moves the player to spawn point 0 facing 160
                        // degrees.
                        if (audio != null && audio.audioPresets.Length > 3)
                            audio.audioPresets[3].ChangeAudioReverbForPlayer(localPlayer);

                        localPlayer.isInElevator = true;
                        localPlayer.isInHangarShipRoom = true;
                        localPlayer.isInsideFactory = false;
                        localPlayer.averageVelocity = 0f;
                        localPlayer.velocityLastFrame = UnityEngine.Vector3.zero;

                        UnityEngine.Vector3 shipSpawn = StartOfRound.Instance.playerSpawnPositions[0].position;
                        localPlayer.TeleportPlayer(shipSpawn, true, 160f, false, true);

                        // Held items are flagged back to the ship room to match the player.
                        for (int i = 0; i < localPlayer.ItemSlots.Length; i++)
                        {
                            if (localPlayer.ItemSlots[i] != null)
                            {
                                localPlayer.ItemSlots[i].isInFactory = false;
                                localPlayer.ItemSlots[i].isInShipRoom = true;
                            }
                        }
                        if (localPlayer.ItemOnlySlot != null)
                        {
                            localPlayer.ItemOnlySlot.isInFactory = false;
                            localPlayer.ItemOnlySlot.isInShipRoom = true;
                        }

                        Log.LogInfo("Standalone Regular Teleport triggered and synced!");
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.LogError($"Error during F5 check: {ex}");
            }

            // F7 - Light Switch Toggle
            if (Keyboard.current[Instance.LightSwitchKey.Value].wasPressedThisFrame)
            {
                // The F7 step has no try block. If no ShipLights exists, the key does nothing.
                ShipLights lights = Object.FindObjectOfType<ShipLights>();
                if (lights != null)
                {
                    lights.ToggleShipLights();
                    Log.LogInfo("Ship lights toggled!");
                }
            }

            // F8 - Store/Unstore Terminal
            if (Keyboard.current[Instance.MoveTerminalKey.Value].wasPressedThisFrame)
            {
                Log.LogInfo("F8 (MoveTerminalKey) was pressed!");

                // F8 depends on the terminal cache built above; if the terminal was never found,
                // only an error is logged.
                if (cachedTerminalPlaceable == null)
                {
                    Log.LogError("Could not find PlaceableShipObject for Terminal!");
                }
                else
                {
                    Log.LogInfo($"Found terminalPlaceable with unlockableID: {cachedTerminalPlaceable.unlockableID}");
                    int unlockableID = cachedTerminalPlaceable.unlockableID;
                    UnlockableItem termUnlockable = StartOfRound.Instance.unlockablesList.unlockables[unlockableID];
                    // Forcing canBeStored makes the terminal storable even if its unlockable was
                    // not set up as storable.
                    termUnlockable.canBeStored = true;

                    // Storing sends the terminal to y = -500, so a position below -100 counts as
                    // already stored even if the inStorage flag says otherwise. For example, a
                    // terminal at y = -500 with inStorage false still takes the unstore branch.
                    if (!termUnlockable.inStorage && cachedTerminalPlaceable.parentObject.transform.position.y >= -100f)
                    {
                        Log.LogInfo("Terminal is NOT in storage. Storing it via teleportation...");

                        // Any active placement is cancelled first, so the storing RPC is not mixed
                        // with an object already being placed.
                        if (ShipBuildModeManager.Instance.InBuildMode)
                        {
                            ShipBuildModeManager.Instance.CancelBuildMode(true);
                        }

                        // The store is done by asking the server to place the terminal far below
                        // the ship, at (0, -500, 0) with zero rotation, on behalf of the local
                        // player's client id.
                        ShipBuildModeManager.Instance.PlaceShipObjectServerRpc(new UnityEngine.Vector3(0f, -500f, 0f), UnityEngine.Vector3.zero, cachedTerminalPlaceable.parentObject.GetComponent<Unity.Netcode.NetworkObject>(), (int)localPlayer.playerClientId);

                        // The local flags are set right away instead of waiting for the server to
                        // echo the change.
                        termUnlockable.inStorage = true;
                        cachedTerminalPlaceable.parentObject.disableObject = true;
                    }
                    else
                    {
                        Log.LogInfo("Terminal is in storage. Unstoring it and entering placement mode...");

                        // The unstore is requested from the server while the local flags are
                        // flipped immediately, and any build mode is then cancelled so placement
                        // can start fresh.
                        StartOfRound.Instance.ReturnUnlockableFromStorageServerRpc(unlockableID);
                        termUnlockable.inStorage = false;
                        cachedTerminalPlaceable.parentObject.disableObject = false;

                        ShipBuildModeManager.Instance.CancelBuildMode(true);

                        // The saved rotation is restored only if every component is finite. A NaN
                        // or infinite value would corrupt the transform, so the current rotation
                        // is kept and a warning is logged.
                        if (!(float.IsNaN(defaultTerminalRot.x) || float.IsNaN(defaultTerminalRot.y) || float.IsNaN(defaultTerminalRot.z) ||
                              float.IsInfinity(defaultTerminalRot.x) || float.IsInfinity(defaultTerminalRot.y) || float.IsInfinity(defaultTerminalRot.z)))
                        {
                            cachedTerminalPlaceable.parentObject.transform.eulerAngles = defaultTerminalRot;
                            if (cachedTerminalPlaceable.mainMesh != null)
                            {
                                cachedTerminalPlaceable.mainMesh.transform.eulerAngles = defaultTerminalRot;
                            }
                        }
                        else
                        {
                            Log.LogWarning($"Skipped rotation reset because defaultTerminalRot was invalid: {defaultTerminalRot}");
                        }

                        // Build mode is entered by hand through private members of
                        // ShipBuildModeManager. placingObject and collidersInPlacingObject are set
                        // first, then InBuildMode, then the ghost is created. The reflected names
                        // must exist, because GetField and GetMethod return null otherwise.
                        typeof(ShipBuildModeManager).GetField("placingObject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(ShipBuildModeManager.Instance, cachedTerminalPlaceable);

                        UnityEngine.Collider[] colliders = cachedTerminalPlaceable.parentObject.GetComponentsInChildren<UnityEngine.Collider>();
                        typeof(ShipBuildModeManager).GetField("collidersInPlacingObject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(ShipBuildModeManager.Instance, colliders);
                        // Every collider except those tagged DoNotSet or InteractTrigger is
                        // disabled while the object is being placed.
                        for (int i = 0; i < colliders.Length; i++)
                        {
                            if (!colliders[i].CompareTag("DoNotSet") && !colliders[i].CompareTag("InteractTrigger"))
                            {
                                colliders[i].enabled = false;
                            }
                        }

                        ShipBuildModeManager.Instance.InBuildMode = true;

                        // The ghost is created last because it reads the placing object and
                        // colliders set above.
                        typeof(ShipBuildModeManager).GetMethod("CreateGhostObjectAndHighlight", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(ShipBuildModeManager.Instance, null);
                    }
                }
            }

            // F6 - Unstore Item
            if (Keyboard.current[Instance.UnstoreKey.Value].wasPressedThisFrame)
            {
                Log.LogInfo("UnstoreKey was pressed!");

                // The first stored unlockable by list index is chosen, so with items 4 and 9 both
                // stored, item 4 is unstored.
                int foundIndex = -1;
                for (int i = 0; i < StartOfRound.Instance.unlockablesList.unlockables.Count; i++)
                {
                    if (StartOfRound.Instance.unlockablesList.unlockables[i].inStorage)
                    {
                        foundIndex = i;
                        break;
                    }
                }

                if (foundIndex != -1)
                {
                    Log.LogInfo($"Found stored item with ID {foundIndex}. Unstoring and entering build mode...");
                    StartOfRound.Instance.ReturnUnlockableFromStorageServerRpc(foundIndex);
                    StartOfRound.Instance.unlockablesList.unlockables[foundIndex].inStorage = false;
                    // The coroutine runs on GameNetworkManager because DoUpdate is static. It
                    // waits for the returned object to spawn before entering build mode.
                    GameNetworkManager.Instance.StartCoroutine(WaitAndEnterBuildMode(foundIndex));
                }
                else
                {
                    Log.LogInfo("No items found in storage to unstore.");
                }
            }

            // The rotation tip shows when build mode starts, whether the game or F6/F8 started it.
            bool inBuildMode = ShipBuildModeManager.Instance != null && ShipBuildModeManager.Instance.InBuildMode;
            if (inBuildMode && !wasInBuildMode) ShowRotationTip();
            wasInBuildMode = inBuildMode;

            // Build mode rotation and reset using the arrow keys
            if (ShipBuildModeManager.Instance != null &&
                ShipBuildModeManager.Instance.InBuildMode &&
                ShipBuildModeManager.Instance.ghostObject != null)
            {
                if (Keyboard.current[Key.UpArrow].wasPressedThisFrame)
                {
                    ShipBuildModeManager.Instance.ghostObject.eulerAngles += new UnityEngine.Vector3(90f, 0f, 0f);
                    Log.LogInfo("Rotated ghostObject +90 on X axis");
                }
                if (Keyboard.current[Key.DownArrow].wasPressedThisFrame)
                {
                    ShipBuildModeManager.Instance.ghostObject.eulerAngles += new UnityEngine.Vector3(-90f, 0f, 0f);
                    Log.LogInfo("Rotated ghostObject -90 on X axis");
                }
                if (Keyboard.current[Key.RightArrow].wasPressedThisFrame)
                {
                    ShipBuildModeManager.Instance.ghostObject.eulerAngles += new UnityEngine.Vector3(0f, 0f, 90f);
                    Log.LogInfo("Rotated ghostObject +90 on Z axis");
                }
                if (Keyboard.current[Key.LeftArrow].wasPressedThisFrame)
                {
                    ShipBuildModeManager.Instance.ghostObject.eulerAngles += new UnityEngine.Vector3(0f, 0f, -90f);
                    Log.LogInfo("Rotated ghostObject -90 on Z axis");
                }

                // End Key - Reset Rotation to default when hit 'End'
                if (Keyboard.current[Key.End].wasPressedThisFrame)
                {
                    // The object being placed is read from the private placingObject field,
                    // because End must know which unlockable to reset to.
                    PlaceableShipObject currentPlaceable = (PlaceableShipObject)typeof(ShipBuildModeManager).GetField("placingObject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(ShipBuildModeManager.Instance);
                    if (currentPlaceable != null)
                    {
                        UnlockableItem item = StartOfRound.Instance.unlockablesList.unlockables[currentPlaceable.unlockableID];

                        // The reset target depends on the unlockable. If it has no spawn prefab,
                        // the target is (270, 0, 0). Otherwise it is the local rotation of the
                        // prefab's mainMesh. If neither applies, it is zero.
                        UnityEngine.Vector3 resetRot = UnityEngine.Vector3.zero;
                        if (!item.spawnPrefab)
                        {
                            resetRot = new UnityEngine.Vector3(270f, 0f, 0f);
                        }
                        else if (item.prefabObject != null)
                        {
                            var placeableInstance = item.prefabObject.GetComponentInChildren<PlaceableShipObject>();
                            if (placeableInstance != null && placeableInstance.mainMesh != null)
                            {
                                resetRot = placeableInstance.mainMesh.transform.localEulerAngles;
                            }
                        }

                        ShipBuildModeManager.Instance.ghostObject.eulerAngles = resetRot;
                        Log.LogInfo("Reset ghostObject rotation to default via End key");
                    }
                }
            }
        }

        /// <summary>
        /// Polls once per frame for up to 2 seconds for a placeable with the given unlockable ID
        /// whose NetworkObject has spawned. Once found, it enters build mode the same way the F8
        /// unstore path does. If none is found in time, it only logs an error.
        /// </summary>
        private static System.Collections.IEnumerator WaitAndEnterBuildMode(int unlockableID)
        {
            PlaceableShipObject foundPlaceable = null;
            float timeout = 2.0f;
            while (timeout > 0f)
            {
                var allPlaceables = Object.FindObjectsOfType<PlaceableShipObject>();
                foreach (var p in allPlaceables)
                {
                    // A matching ID is not enough; the NetworkObject must also be spawned, so the
                    // object placed is the live networked copy.
                    if (p != null && p.parentObject != null && p.unlockableID == unlockableID)
                    {
                        Unity.Netcode.NetworkObject netObj = p.parentObject.GetComponent<Unity.Netcode.NetworkObject>();
                        if (netObj != null && netObj.IsSpawned)
                        {
                            foundPlaceable = p;
                            break;
                        }
                    }
                }

                if (foundPlaceable != null)
                {
                    break;
                }

                // Time is subtracted per frame, so at 60 fps the 2-second budget lasts about 120
                // polls.
                timeout -= UnityEngine.Time.deltaTime;
                yield return null;
            }

            if (foundPlaceable != null)
            {
                foundPlaceable.parentObject.disableObject = false;

                // Any existing build mode is cancelled before the private fields are overwritten
                // for the new object.
                if (ShipBuildModeManager.Instance.InBuildMode)
                {
                    ShipBuildModeManager.Instance.CancelBuildMode(true);
                }

                typeof(ShipBuildModeManager).GetField("placingObject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(ShipBuildModeManager.Instance, foundPlaceable);

                UnityEngine.Collider[] colliders = foundPlaceable.parentObject.GetComponentsInChildren<UnityEngine.Collider>();
                typeof(ShipBuildModeManager).GetField("collidersInPlacingObject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(ShipBuildModeManager.Instance, colliders);
                for (int i = 0; i < colliders.Length; i++)
                {
                    if (!colliders[i].CompareTag("DoNotSet") && !colliders[i].CompareTag("InteractTrigger"))
                    {
                        colliders[i].enabled = false;
                    }
                }

                ShipBuildModeManager.Instance.InBuildMode = true;
                typeof(ShipBuildModeManager).GetMethod("CreateGhostObjectAndHighlight", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(ShipBuildModeManager.Instance, null);
            }
            else
            {
                Log.LogError($"Could not find PlaceableShipObject for un-stored item ID {unlockableID} after waiting!");
            }
        }
    }
}
