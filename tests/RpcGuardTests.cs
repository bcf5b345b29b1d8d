/*
 * Exercises the server-side RPC guard end to end. Each test joins a client, sends it game RPCs
 * through the host harness's Rpc helper, then checks the game state and whether the sender is
 * still Connected or was Punished. The assertions tell three outcomes apart: the request is
 * applied, it is dropped quietly with the client left connected, or it is refused with punishment.
 * Item and Held build the objects that the grab, throw and place RPCs act on. Once a client has
 * been punished, the test joins another client for the next punished case.
 */
using System.Linq;
using Example;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace AntiHacker.Tests
{
    public class RpcGuardTests : HostTest
    {
        /// <summary>
        /// Joined in the constructor, and xUnit builds a new class instance for each test, so every
        /// test starts with its own freshly joined client.
        /// </summary>
        readonly PlayerControllerB client;

        public RpcGuardTests() => client = JoinClient();

        /// <summary>
        /// Spawns an item on the host and sets its scrap value and ship-room flag in one tuple
        /// assignment; the new() bound lets tests spawn subclasses such as KeyItem for the
        /// exemption case.
        /// </summary>
        static T Item<T>(string name, Vector3 position, int scrapValue = 0, bool inShip = false) where T : GrabbableObject, new()
        {
            var item = HostScene.Spawn<T>(name, position);
            (item.scrapValue, item.isInShipRoom) = (scrapValue, inShip);
            return item;
        }

        /// <summary>
        /// Hands the client an item already held at (1,1,3), setting both sides of the link (the
        /// player's currentlyHeldObjectServer and the item's playerHeldBy) that the throw and place
        /// tests rely on.
        /// </summary>
        GrabbableObject Held(string name = "Bottle")
        {
            var item = Item<GrabbableObject>(name, new Vector3(1, 1, 3));
            (client.currentlyHeldObjectServer, item.playerHeldBy) = (item, client);
            return item;
        }

        [Fact]
        public void SenderIsTrackedForEachRpcAndClearedAfterwards_EvenWhenItThrows()
        {
            // A credit sync above the current 500 is dropped, and once the call returns no sender
            // is left recorded.
            Rpc(client, Scene.Terminal, "SyncGroupCreditsServerRpc", 600, 0);
            Assert.Equal(500, Scene.Terminal.groupCredits);
            Assert.Null(Security.CurrentSender);

            // One argument short: deserialising fails with a "Reading past the end" log, yet the
            // sender is still cleared, so a throwing handler leaves no stale sender behind.
            Rpc(client, Scene.Terminal, "SyncGroupCreditsServerRpc", 400);
            Assert.Contains("Reading past the end", Log.ToString());
            Assert.Null(Security.CurrentSender);

            // A direct host call goes through no Rpc, so no client sender is set and the increase
            // to 5000 is applied.
            Scene.Terminal.SyncGroupCreditsServerRpc(5000, 0);
            Assert.Equal(5000, Scene.Terminal.groupCredits);
        }

        [Fact]
        public void GrabWithinReachHoldsTheItem_FromFarAwayNothing()
        {
            // (1,1,3) is the within-reach spot the other item tests also use; the far bottle sits
            // 16 units further along z at (0,1,19).
            var near = Item<GrabbableObject>("Bottle", new Vector3(1, 1, 3));
            Rpc(client, client, "GrabObjectServerRpc", near);
            Assert.Same(near, client.currentlyHeldObjectServer);

            var far = Item<GrabbableObject>("Far bottle", new Vector3(0, 1, 19));
            // Cleared so the client starts the second grab empty-handed.
            client.currentlyHeldObjectServer = null;
            Rpc(client, client, "GrabObjectServerRpc", far);
            Assert.Null(far.playerHeldBy);
        }

        [Fact]
        public void ShipScrapIsLockedUntilTheCompanyMoon_ExceptExemptItems()
        {
            // Scrap worth 80 lying in the ship room cannot be grabbed while the current level is
            // the starting one.
            var scrap = Item<GrabbableObject>("Gold bar", new Vector3(1, 1, 3), 80, inShip: true);
            Rpc(client, client, "GrabObjectServerRpc", scrap);
            Assert.Null(scrap.playerHeldBy);

            // A KeyItem and an item named EasterEgg can be taken from the ship even though both
            // carry scrap value.
            var key = Item<KeyItem>("Key", new Vector3(1, 1, 3), 3, inShip: true);
            var egg = Item<GrabbableObject>("EasterEgg", new Vector3(1, 1, 3), 20, inShip: true);
            Rpc(client, client, "GrabObjectServerRpc", key);
            Rpc(client, client, "GrabObjectServerRpc", egg);
            Assert.Same(client, key.playerHeldBy);
            Assert.Same(client, egg.playerHeldBy);

            // Switching the current level to levels[1] lifts the lock, so the same scrap can now
            // be taken.
            Scene.Round.currentLevel = Scene.Round.levels[1];
            Rpc(client, client, "GrabObjectServerRpc", scrap);
            Assert.Same(client, scrap.playerHeldBy);
        }

        [Fact]
        public void ShipGrabsPastTheRateBecomeGrabsOfNothing()
        {
            // Four ship-item grabs arrive at once against a limit of three per second; the fourth
            // becomes a grab of nothing rather than a punishment, so the client stays connected.
            var items = Enumerable.Range(0, 4).Select(i => Item<GrabbableObject>("Tool", new Vector3(1, 1, 3), inShip: true)).ToArray();
            foreach (var item in items) Rpc(client, client, "GrabObjectServerRpc", item);
            Assert.Equal(3, items.Count(i => i.playerHeldBy == client));
            Assert.True(Connected(client));
        }

        [Fact]
        public void DropInsideTheShipRoomGetsShipFlagsAndKeepsItsPosition()
        {
            var item = Held();
            // (1,1,2) lies inside the ship room, so the dropped item gains both isInShipRoom and
            // isInElevator and lands exactly at the sent position.
            Rpc(client, client, "ThrowObjectServerRpc", item, false, false, new Vector3(1, 1, 2), 0);
            Assert.True(item.isInShipRoom && item.isInElevator);
            Assert.Equal(new Vector3(1, 1, 2), item.transform.position);
            Assert.Null(client.currentlyHeldObjectServer);
        }

        [Fact]
        public void ThrowOfAnUnheldOrNonFiniteDropIsRefused()
        {
            // Throwing an item nobody holds is refused quietly when the item lies outside the
            // ship; the same throw of a ship-room item gets the client punished.
            var loose = Item<GrabbableObject>("Bottle", new Vector3(1, 1, 3));
            Rpc(client, client, "ThrowObjectServerRpc", loose, false, false, new Vector3(40, 0, 0), 0);
            Assert.Equal(new Vector3(1, 1, 3), loose.transform.position);
            Assert.True(Connected(client));

            var shipItem = Item<GrabbableObject>("Bottle", new Vector3(1, 1, 3), inShip: true);
            Rpc(client, client, "ThrowObjectServerRpc", shipItem, false, false, new Vector3(40, 0, 0), 0);
            Assert.True(Punished(client));

            // A second client is needed because the first has just been punished.
            var other = JoinClient();
            var held = Item<GrabbableObject>("Bottle", new Vector3(1, 1, 3));
            (other.currentlyHeldObjectServer, held.playerHeldBy) = (held, other);
            // A NaN drop position is punished, and the item stays in the thrower's hands.
            Rpc(other, other, "ThrowObjectServerRpc", held, false, false, new Vector3(float.NaN, 0, 0), 0);
            Assert.True(Punished(other));
            Assert.Same(other, held.playerHeldBy);
        }

        [Fact]
        public void PlaceOfAHeldItemOnAParentIsApplied()
        {
            var item = Held();
            // The ShipTeleporter here serves only as a networked object to parent onto.
            var shelf = HostScene.Spawn<ShipTeleporter>("Shelf", new Vector3(2, 1, 2));
            Rpc(client, client, "PlaceObjectServerRpc", item, shelf, new Vector3(0, 1, 0), false);
            Assert.Same(shelf.transform, item.transform.parent);
        }

        [Fact]
        public void PlaceUnheldWithoutParentOrOnANestIsRefused()
        {
            // Placing an item the client does not hold is refused without punishment.
            var loose = Item<GrabbableObject>("Bottle", new Vector3(1, 1, 3));
            var shelf = HostScene.Spawn<ShipTeleporter>("Shelf", new Vector3(2, 1, 2));
            Rpc(client, client, "PlaceObjectServerRpc", loose, shelf, Vector3.zero, false);
            Assert.Null(loose.transform.parent);
            Assert.True(Connected(client));

            var item = Held();
            // 0ul as the parent means no parent object; for a held item this is punished.
            Rpc(client, client, "PlaceObjectServerRpc", item, 0ul, Vector3.zero, false);
            Assert.True(Punished(client));

            var other = JoinClient();
            var carried = Item<GrabbableObject>("Bottle", new Vector3(1, 1, 3));
            (other.currentlyHeldObjectServer, carried.playerHeldBy) = (carried, other);
            var nest = HostScene.Spawn<ShipTeleporter>("Nest", new Vector3(2, 1, 2));
            // Adding EnemyAINestSpawnObject turns the same kind of parent into a nest; placing
            // onto it is punished and leaves the item unparented.
            nest.gameObject.AddComponent<EnemyAINestSpawnObject>();
            Rpc(other, other, "PlaceObjectServerRpc", carried, nest, Vector3.zero, false);
            Assert.True(Punished(other));
            Assert.Null(carried.transform.parent);
        }

        [Fact]
        public void ChangeLevelToAKnownLevelIsApplied_UnknownIsPunished()
        {
            // Level index 1 exists and is switched to; index 7 is beyond the scene's levels and
            // punishes the sender.
            Rpc(client, Scene.Round, "ChangeLevelServerRpc", 1, 500);
            Assert.Same(Scene.Round.levels[1], Scene.Round.currentLevel);

            Rpc(client, Scene.Round, "ChangeLevelServerRpc", 7, 500);
            Assert.True(Punished(client));
        }

        [Fact]
        public void BuyingAShipUnlockableAtItsCostIsApplied()
        {
            // Unlockable 3 costs 130, so new credits of 370 out of 500 pay exactly its cost.
            Rpc(client, Scene.Round, "BuyShipUnlockableServerRpc", 3, 370);
            Assert.True(Scene.Round.unlockablesList.unlockables[3].hasBeenUnlockedByPlayer);
            Assert.Equal(370, Scene.Terminal.groupCredits);
        }

        [Fact]
        public void BuyingLessThanTheCostIsDroppedAndCreditsResent_NotPayingIsPunished()
        {
            // 400 spends only 100, below the 130 cost: the purchase is dropped, credits stay at
            // 500, the shortfall is logged and the client is not punished; 500 spends nothing at
            // all and is punished.
            Rpc(client, Scene.Round, "BuyShipUnlockableServerRpc", 3, 400);
            Assert.False(Scene.Round.unlockablesList.unlockables[3].hasBeenUnlockedByPlayer);
            Assert.Equal(500, Scene.Terminal.groupCredits);
            Assert.Contains("paid less than cost 130", Log.ToString());
            Assert.True(Connected(client));

            Rpc(client, Scene.Round, "BuyShipUnlockableServerRpc", 3, 500);
            Assert.True(Punished(client));
        }

        [Fact]
        public void BuyingOutOfRangeOrNotPurchasableIsPunished()
        {
            // Index 9 is out of range and index 2 is in range but not for sale; each is punished,
            // so the second case needs a fresh client.
            Rpc(client, Scene.Round, "BuyShipUnlockableServerRpc", 9, 0);
            Assert.True(Punished(client));

            var other = JoinClient();
            Rpc(other, Scene.Round, "BuyShipUnlockableServerRpc", 2, 0);
            Assert.True(Punished(other));
        }

        [Fact]
        public void ShipObjectCallsPastThreeASecondAreDropped_PastEightPunished()
        {
            // Three storage returns use up the three-per-second budget for ship-object calls, so
            // the following purchase at the exact price is dropped without punishment.
            for (var i = 0; i < 3; i++) Rpc(client, Scene.Round, "ReturnUnlockableFromStorageServerRpc", 2);
            Rpc(client, Scene.Round, "BuyShipUnlockableServerRpc", 3, 370);
            Assert.False(Scene.Round.unlockablesList.unlockables[3].hasBeenUnlockedByPlayer);
            Assert.True(Connected(client));

            // Five more calls bring the total to nine within the same second, one past eight, and
            // the client is punished.
            for (var i = 0; i < 5; i++) Rpc(client, Scene.Round, "ReturnUnlockableFromStorageServerRpc", 2);
            Assert.True(Punished(client));
        }

        [Fact]
        public void ReturnFromStorageIsApplied_OutOfRangePunished()
        {
            // AddStored puts unlockable 3 in storage first, so the return has something to undo.
            Scene.AddStored(3);
            Rpc(client, Scene.Round, "ReturnUnlockableFromStorageServerRpc", 3);
            Assert.False(Scene.Round.unlockablesList.unlockables[3].inStorage);

            Rpc(client, Scene.Round, "ReturnUnlockableFromStorageServerRpc", -1);
            Assert.True(Punished(client));
        }

        [Fact]
        public void ClientNearTheLeverStartsAndEndsTheGame()
        {
            // The joined client's default spot counts as near the lever: starting and then ending
            // the round leaves ship phase and sets the ship leaving.
            Rpc(client, Scene.Round, "StartGameServerRpc");
            Rpc(client, Scene.Round, "EndGameServerRpc", 1);
            Assert.False(Scene.Round.inShipPhase);
            Assert.True(Scene.Round.shipIsLeaving);
        }

        [Fact]
        public void LeverRulesPunishAnEarlyDeadOrDistantClient()
        {
            // Starting before gameHasStarted is punished; the flag is then restored, so the later
            // cases test only their own rule.
            Scene.Game.gameHasStarted = false;
            Rpc(client, Scene.Round, "StartGameServerRpc");
            Assert.True(Punished(client));
            Scene.Game.gameHasStarted = true;

            var dead = JoinClient();
            dead.isPlayerDead = true;
            Rpc(dead, Scene.Round, "EndGameServerRpc", 2);
            Assert.True(Punished(dead));

            var far = JoinClient();
            // From (0,1,-4) the lever pull is punished, and neither the phase, the leaving flag
            // nor the lever state changes.
            far.transform.position = new Vector3(0, 1, -4);
            Rpc(far, Scene.Lever, "PlayLeverPullEffectsServerRpc", true);
            Assert.True(Punished(far));
            Assert.True(Scene.Round.inShipPhase && !Scene.Round.shipIsLeaving && !Scene.Lever.leverHasBeenPulled);
        }

        [Fact]
        public void WithoutAllowClientStartEndTheLeverIsTheHostsAlone()
        {
            // With AllowClientStartEnd off, client start and eject requests are ignored without
            // punishment; the lever flag set beforehand ends up cleared and the client stays
            // alive.
            Plugin.Instance.AllowClientStartEnd.Value = false;
            Scene.Lever.leverHasBeenPulled = true;
            Rpc(client, Scene.Round, "StartGameServerRpc");
            Rpc(client, Scene.Round, "ManuallyEjectPlayersServerRpc");
            Assert.True(Scene.Round.inShipPhase);
            Assert.False(Scene.Lever.leverHasBeenPulled);
            Assert.False(client.isPlayerDead);
            Assert.True(Connected(client));

            // Turning the option back on lets the same client pull the lever and eject, which
            // kills the client.
            Plugin.Instance.AllowClientStartEnd.Value = true;
            Rpc(client, Scene.Lever, "PlayLeverPullEffectsServerRpc", true);
            Rpc(client, Scene.Round, "ManuallyEjectPlayersServerRpc");
            Assert.True(Scene.Lever.leverHasBeenPulled && client.isPlayerDead);
        }

        /// <summary>
        /// Each debug RPC sent by a client is punished, and the round keeps its defaults: no test
        /// room, death allowed, time scale 1 and not inside the factory. params object[] lets each
        /// row pass zero or one argument.
        /// </summary>
        [Theory]
        [InlineData("Debug_EnableTestRoomServerRpc", true)]
        [InlineData("Debug_ToggleAllowDeathServerRpc")]
        [InlineData("Debug_ReviveAllPlayersServerRpc")]
        [InlineData("Debug_SyncSetTimeScaleRpc", 5f)]
        [InlineData("SwitchIsInsideFactoryRpc", true)]
        public void DebugRpcsFromAClientArePunished(string rpc, params object[] args)
        {
            Rpc(client, Scene.Round, rpc, args);
            Assert.True(Punished(client));
            Assert.True(!Scene.Round.testRoomEnabled && Scene.Round.allowLocalPlayerDeath && Scene.Round.timeScale == 1f && !Scene.Round.insideFactory);
        }

        [Fact]
        public void ShipObjectMovedInsideTheCabinByItsPlayerIsApplied()
        {
            // The cupboard is the placeable with unlockableID 2; the final argument 1 names the
            // player the move is sent for.
            var cupboard = Object.FindObjectsOfType<PlaceableShipObject>().Single(p => p.unlockableID == 2);
            Rpc(client, Scene.Build, "PlaceShipObjectServerRpc", new Vector3(-2, 0, -4), new Vector3(0, 90, 0), cupboard.GetComponent<Unity.Netcode.NetworkObject>().NetworkObjectId, 1);
            Assert.Equal(new Vector3(-2, 0, -4), cupboard.transform.position);
        }

        [Fact]
        public void ShipObjectMovesOutsideTheShipFixturesOrForAnotherPlayerAreRefused()
        {
            var cupboard = Object.FindObjectsOfType<PlaceableShipObject>().Single(p => p.unlockableID == 2).GetComponent<Unity.Netcode.NetworkObject>().NetworkObjectId;
            var terminal = Scene.Terminal.NetworkObject.NetworkObjectId;
            // Three refused moves: a spot outside the cabin, the terminal fixture, and player 0
            // instead of 1. None of them punishes, and both objects stay at their start positions.
            Rpc(client, Scene.Build, "PlaceShipObjectServerRpc", new Vector3(8, 2, 0), Vector3.zero, cupboard, 1);
            Rpc(client, Scene.Build, "PlaceShipObjectServerRpc", new Vector3(-2, 0, -4), Vector3.zero, terminal, 1);
            Rpc(client, Scene.Build, "PlaceShipObjectServerRpc", new Vector3(-2, 0, -4), Vector3.zero, cupboard, 0);
            Assert.Equal(new Vector3(-3, 0, -5), Object.FindObjectsOfType<PlaceableShipObject>().Single(p => p.unlockableID == 2).transform.position);
            Assert.Equal(new Vector3(-3, 1, 5), Scene.Terminal.transform.position);
            Assert.True(Connected(client));

            // Moving the clock two seconds ahead starts a new rate window, so the placement at z
            // 100 is judged on its position and punished.
            Time.realtimeSinceStartup += 2f;
            Rpc(client, Scene.Build, "PlaceShipObjectServerRpc", new Vector3(0, 0, 100), Vector3.zero, cupboard, 1);
            Assert.True(Punished(client));
        }

        [Fact]
        public void StoringAStorableObjectIsApplied_FixturesAndTeleportersNeverStored()
        {
            var pieces = Object.FindObjectsOfType<PlaceableShipObject>();
            // Maps each unlockableID to its network id; 0 and 1 must stay out of storage, while 2,
            // the cupboard, is stored.
            var ids = pieces.ToDictionary(p => p.unlockableID, p => p.GetComponent<Unity.Netcode.NetworkObject>().NetworkObjectId);
            Rpc(client, Scene.Build, "StoreObjectServerRpc", ids[0], 1);
            Rpc(client, Scene.Build, "StoreObjectServerRpc", ids[1], 1);
            Rpc(client, Scene.Build, "StoreObjectServerRpc", ids[2], 1);
            var unlockables = Scene.Round.unlockablesList.unlockables;
            Assert.False(unlockables[0].inStorage || unlockables[1].inStorage);
            Assert.True(unlockables[2].inStorage);
        }

        [Fact]
        public void TerminalCreditsSpentAreApplied_IncreasesDropped_ImpossibleValuesPunished()
        {
            // Spending down from 500 to 300 on two items and then to 200 on a vehicle is applied.
            Rpc(client, Scene.Terminal, "BuyItemsServerRpc", new[] { 1, 2 }, 300, 0);
            Rpc(client, Scene.Terminal, "BuyVehicleServerRpc", 1, 200, false);
            Assert.Equal((2, 1, 200), (Scene.Terminal.orderedItems.Length, Scene.Terminal.vehicleInDropship, Scene.Terminal.groupCredits));

            // Raising credits to 900 is dropped without punishment.
            Rpc(client, Scene.Terminal, "SyncGroupCreditsServerRpc", 900, 0);
            Assert.Equal(200, Scene.Terminal.groupCredits);
            Assert.True(Connected(client));

            // A negative total and a purchase claiming 1201 credits are impossible values and
            // punished; the second case uses a fresh client.
            Rpc(client, Scene.Terminal, "SyncGroupCreditsServerRpc", -5, 0);
            Assert.True(Punished(client));
            var other = JoinClient();
            Rpc(other, Scene.Terminal, "BuyItemsServerRpc", new int[0], 1201, 0);
            Assert.True(Punished(other));
        }
    }
}
