// The host's side of a game, built on the stand-ins: the loader loading the plugin, the host's
// ship with its unlockables and the local player, and remote clients joining through Steam.
using System.Collections.Generic;
using AntiHacker;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Netcode.Transports.Facepunch;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Builds a whole host session for each Create call. The static object list spans all scenes,
    /// so a new Create call removes whatever the previous scene made.
    /// </summary>
    public class HostScene
    {
        /// <summary>
        /// Steam ID of the host's own player, who is client 0. Clients joining through Join or
        /// Connect bring their own Steam IDs.
        /// </summary>
        public const ulong HostSteamId = 76561190000000001ul;
        /// <summary>
        /// Every object made through Make, across all scenes, is kept here until the next Create
        /// destroys it. The plugin's manager object from LoadPlugin is made without Make, so it is
        /// not in this list and outlives every scene.
        /// </summary>
        static readonly List<GameObject> objects = new();
        /// <summary>
        /// Create never resets this, so transport IDs keep rising across scenes: the first Connect
        /// ever gives 100, the next gives 101, even after a new scene.
        /// </summary>
        static ulong nextTransportId = 100;

        public NetworkManager Network;
        public FacepunchTransport Transport;
        public GameNetworkManager Game;
        public StartOfRound Round;
        public Terminal Terminal;
        public ShipBuildModeManager Build;
        public StartMatchLever Lever;
        public ShipLights Lights;
        public HUDManager Hud;
        public RoundManager Rounds;
        public PlayerControllerB[] Players = new PlayerControllerB[0];

        // As the loader does: a manager object, the plugin added to it and listed as loaded.
        public static Plugin LoadPlugin()
        {
            // The plugin is made only once; later calls return the same instance. Its object is
            // not tracked in the objects list, so Create never destroys it.
            if (Plugin.Instance != null) return Plugin.Instance;
            var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // Registered under its GUID with an attribute built from the plugin's constants, so
            // code that looks the plugin up in Chainloader.PluginInfos finds this instance.
            Chainloader.PluginInfos[Plugin.PLUGIN_GUID] = new PluginInfo { Instance = plugin, Metadata = new BepInPlugin(Plugin.PLUGIN_GUID, Plugin.PLUGIN_NAME, Plugin.PLUGIN_VERSION) };
            return plugin;
        }

        /// <summary>
        /// Every scene object goes through here so that the next Create can destroy it.
        /// </summary>
        static GameObject Make(string name, Vector3 position = default)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            objects.Add(go);
            return go;
        }

        /// <summary>
        /// The behaviour is added before the NetworkObject is added and spawned, so it is already
        /// on the object when the spawn happens.
        /// </summary>
        public static T Spawn<T>(string name, Vector3 position = default) where T : NetworkBehaviour, new()
        {
            var go = Make(name, position);
            var component = go.AddComponent<T>();
            go.AddComponent<NetworkObject>().Spawn();
            return component;
        }

        /// <summary>
        /// A network object with no game behaviour of its own, such as the storage closet or a
        /// stored ship object.
        /// </summary>
        public static GameObject Spawned(string name, Vector3 position)
        {
            var go = Make(name, position);
            go.AddComponent<NetworkObject>().Spawn();
            return go;
        }

        /// <summary>
        /// A bare Collider whose bounds are set directly. The ship and inner-room checks read only
        /// these bounds.
        /// </summary>
        static Collider Box(Vector3 center, Vector3 size)
        {
            var box = Make("Bounds").AddComponent<Collider>();
            box.bounds = new Bounds(center, size);
            return box;
        }

        // A new host with its ship: the previous one's objects are gone.
        public static HostScene Create()
        {
            // The previous scene's objects are destroyed before the new ones are made. Objects
            // made outside Make, like the plugin's manager, stay.
            foreach (var o in objects) Object.Destroy(o);
            objects.Clear();
            // Each new scene starts with the real-time clock ten seconds later than the one
            // before.
            Time.realtimeSinceStartup += 10f;

            var s = new HostScene();
            var network = Make("NetworkManager");
            s.Network = network.AddComponent<NetworkManager>();
            s.Transport = network.AddComponent<FacepunchTransport>();
            s.Game = network.AddComponent<GameNetworkManager>();
            // StartHost works through NetworkManager.Singleton, so it needs the NetworkManager
            // added just above. It also installs the approval callback that Connect's clients wait
            // on.
            s.Game.StartHost();
            s.Network.NetworkConfig.NetworkTransport = s.Transport;
            s.Game.gameHasStarted = true;
            s.Hud = Make("HUD").AddComponent<HUDManager>();
            s.Rounds = Make("RoundManager").AddComponent<RoundManager>();
            // The single inside AI node stands at (100, -50, 0), well outside the ship bounds set
            // below.
            s.Rounds.insideAINodes = new[] { Make("AINode", new Vector3(100, -50, 0)) };

            s.Round = Spawn<StartOfRound>("StartOfRound");
            // The ship spans x -10 to 10, y -3 to 7 and z -15 to 15. The inner room spans x -5 to
            // 5, y -1 to 5 and z -8 to 8. The spawn at (0,1,0), the players at (0,1,3), the
            // terminal at (-3,1,5) and the lever at (0,1,6) all lie inside the inner room.
            s.Round.shipBounds = Box(new Vector3(0, 2, 0), new Vector3(20, 10, 30));
            s.Round.shipInnerRoomBounds = Box(new Vector3(0, 2, 0), new Vector3(10, 6, 16));
            s.Round.elevatorTransform = Make("Elevator", new Vector3(2, 0, 0)).transform;
            s.Round.propsContainer = Make("Props").transform;
            s.Round.playerSpawnPositions = new[] { Make("Spawn", new Vector3(0, 1, 0)).transform };
            // The second level has levelID 3 but sits at index 1 of this array.
            s.Round.levels = new[] { Level(0, "Level1Experimentation", "41 Experimentation"), Level(3, "CompanyBuilding", "71 Gordion") };
            s.Round.currentLevel = s.Round.levels[0];
            s.Round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
            // An unlockable's ID is its index in this list: 0 Terminal, 1 Teleporter at 375
            // credits, 2 Cupboard, 3 Television at 130. The Television has no object in the scene
            // until AddStored(3) makes one.
            s.Round.unlockablesList.unlockables = new()
            {
                new UnlockableItem { unlockableName = "Terminal", canBeStored = false, alreadyUnlocked = true },
                new UnlockableItem { unlockableName = "Teleporter", alwaysInStock = true, shopSelectionNode = Node(375) },
                new UnlockableItem { unlockableName = "Cupboard", alreadyUnlocked = true },
                new UnlockableItem { unlockableName = "Television", shopSelectionNode = Node(130) }
            };

            s.Terminal = Spawn<Terminal>("TerminalScript", new Vector3(-3, 1, 5));
            // With 500 credits, buying the Teleporter leaves 125, and buying the Television leaves
            // 370.
            s.Terminal.groupCredits = 500;
            s.Terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            // The IDs passed to Placeable here and below must match the list indices above: 0
            // Terminal, 1 Teleporter, 2 Cupboard.
            Placeable(s.Terminal.gameObject, 0);
            Placeable(Spawn<ShipTeleporter>("Teleporter", new Vector3(3, 0, -5)).gameObject, 1);
            Placeable(Spawned("StorageCloset", new Vector3(-3, 0, -5)), 2);
            s.Build = Spawn<ShipBuildModeManager>("ShipBuildModeManager");
            s.Lever = Spawn<StartMatchLever>("StartGameLever", new Vector3(0, 1, 6));
            s.Lever.triggerScript = s.Lever.gameObject.AddComponent<InteractTrigger>();
            s.Lights = Spawn<ShipLights>("ShipLightsController");

            // Players is still empty at this point, so the host gets playerClientId 0 as well as
            // client ID 0.
            var host = s.AddPlayer(0, HostSteamId);
            s.Game.localPlayerController = host;
            return s;
        }

        static SelectableLevel Level(int id, string scene, string planet)
        {
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            (level.levelID, level.sceneName, level.PlanetName) = (id, scene, planet);
            return level;
        }

        static TerminalNode Node(int cost)
        {
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.itemCost = cost;
            return node;
        }

        static void Placeable(GameObject go, int unlockableID)
        {
            var placeable = go.AddComponent<PlaceableShipObject>();
            placeable.unlockableID = unlockableID;
            // parentObject sits on the same object, so when ReturnUnlockableFromStorageServerRpc
            // activates parentObject.gameObject, it reactivates this very object.
            placeable.parentObject = go.AddComponent<AutoParentToShip>();
            placeable.mainMesh = go.transform;
            placeable.placeObjectCollider = go.AddComponent<Collider>();
            // The collider carries the "PlaceableObject" tag.
            placeable.placeObjectCollider.tag = "PlaceableObject";
        }

        // The store's shop item: a ship object that was bought and stored.
        public PlaceableShipObject AddStored(int unlockableID)
        {
            // The stored object is named after its unlockable and placed at (1,0,1).
            var go = Spawned(Round.unlockablesList.unlockables[unlockableID].unlockableName, new Vector3(1, 0, 1));
            Placeable(go, unlockableID);
            // The object is put in the same state StoreObjectServerRpc leaves behind: flagged
            // inStorage and inactive. ReturnUnlockableFromStorageServerRpc still finds it, because
            // Resources.FindObjectsOfTypeAll includes inactive objects.
            Round.unlockablesList.unlockables[unlockableID].inStorage = true;
            go.SetActive(false);
            return go.GetComponent<PlaceableShipObject>();
        }

        /// <summary>
        /// playerClientId is the player's index in Players, so
        /// Round.allPlayerScripts[playerClientId] is this player. actualClientId is the Netcode
        /// client ID. For example, the host is 0 and 0, and the first Join gets playerClientId 1
        /// with whatever client ID Connect returned.
        /// </summary>
        PlayerControllerB AddPlayer(ulong clientId, ulong steamId)
        {
            var player = Spawn<PlayerControllerB>("Player", new Vector3(0, 1, 3));
            player.NetworkObject.OwnerClientId = clientId;
            (player.actualClientId, player.playerClientId, player.playerSteamId, player.isInHangarShipRoom, player.isInElevator) =
                (clientId, (ulong)Players.Length, steamId, true, true);
            // A new array is built on each call, so Round.allPlayerScripts must be pointed at it
            // again to stay in step.
            Players = [.. Players, player];
            Round.allPlayerScripts = Players;
            return player;
        }

        // A client connecting through Steam: its Steam connection, and its Netcode client waiting for its connection request.
        public ulong Connect(ulong steamId, out ulong transportId)
        {
            // The Steam connection is registered in the transport under a fresh transport ID
            // first. The connection manager then turns that ID into a Netcode client ID, and the
            // client stays pending until it is approved.
            transportId = nextTransportId++;
            Transport.connectedClients[transportId] = new FacepunchTransport.Client { connection = new Connection { Id = (uint)transportId, SteamId = steamId } };
            return Network.ConnectionManager.Connect(transportId);
        }

        // A client that joined and was approved, with its player in the ship.
        public PlayerControllerB Join(ulong steamId)
        {
            var clientId = Connect(steamId, out _);
            // The approval step is skipped: the client is taken off the pending list and put
            // straight into ConnectedClients before its player is added.
            Network.ConnectionManager.PendingClients.Remove(clientId);
            Network.ConnectedClients[clientId] = new NetworkClient();
            return AddPlayer(clientId, steamId);
        }
    }

}
