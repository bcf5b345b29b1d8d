/*
 * Tests of the local player's hotkeys and terminal commands on the host. Keys are driven through
 * Press, one frame each, and commands through Type, which submits a line as if typed into the
 * terminal and returns the reply shown. Several tests then turn IsHost off to check that the same
 * command is refused on a client.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Example;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace AntiHacker.Tests
{
    public class LocalPlayerTests : HostTest
    {
        PlayerControllerB Me => Scene.Game.localPlayerController;
        /// <summary>
        /// Entry 0 is taken to be the terminal, as the F8 test checks.
        /// </summary>
        UnlockableItem TerminalUnlockable => Scene.Round.unlockablesList.unlockables[0];

        /// <summary>
        /// textAdded is set to the line's length so that the submit reads only the line just
        /// appended to the screen text; the reply is the display text of the node the terminal
        /// lands on.
        /// </summary>
        string Type(string line)
        {
            Scene.Terminal.screenText.text += line;
            Scene.Terminal.textAdded = line.Length;
            Scene.Terminal.OnSubmit();
            return Scene.Terminal.currentNode.displayText.Trim();
        }

        [Fact]
        public void RecoveryKeyAndFixshipClearAStuckTravelLock()
        {
            // Three kinds of stuck state are set up, and a single F9 press must clear all of them.
            Scene.Round.travellingToNewLevel = true;
            Scene.Lever.triggerScript.interactable = false;
            Scene.Terminal.useCreditsCooldown = true;
            Press(Key.F9);
            Assert.False(Scene.Round.travellingToNewLevel || Scene.Terminal.useCreditsCooldown);
            Assert.True(Scene.Lever.triggerScript.interactable);

            Scene.Round.travellingToNewLevel = true;
            // fixship clears the travel lock once, then reports that there is nothing to repair;
            // on a client it refuses.
            Assert.Equal("Ship repaired: travel lock cleared, lever re-enabled.", Type("fixship"));
            Assert.Equal("Ship is not stuck; nothing to repair.", Type("fixship"));
            Scene.Network.IsHost = false;
            Assert.Equal("Only the host can repair the ship.", Type("fixship"));
        }

        [Fact]
        public void TeleportKeyGoesInsideFromTheShipAndBack()
        {
            // EnableTeleport starts off, as HostTest resets it, so F5 must leave the player where
            // it stands, at (0, 1, 3).
            Press(Key.F5);
            Assert.Equal(new Vector3(0, 1, 3), Me.transform.position);

            Plugin.Instance.EnableTeleport.Value = true;
            Press(Key.F5);
            Assert.Equal(Scene.Rounds.insideAINodes[0].transform.position, Me.transform.position);
            Assert.True(Me.isInsideFactory && !Me.isInHangarShipRoom && !Me.isInElevator);

            // A second press goes back to the ship at (0, 1, 0) and resets the location flags.
            Press(Key.F5);
            Assert.Equal(new Vector3(0, 1, 0), Me.transform.position);
            Assert.True(!Me.isInsideFactory && Me.isInHangarShipRoom && Me.isInElevator);
        }

        [Fact]
        public void LightKeyTogglesTheShipLights_NotWhileTypingInTheTerminalOrDead()
        {
            Press(Key.F7);
            Assert.False(Scene.Lights.areLightsOn);

            // One press each while typing chat, while in the terminal and while dead; each must be
            // ignored, so the lights stay off after the first press.
            foreach (var set in new System.Action<bool>[] { v => Me.isTypingChat = v, v => Me.inTerminalMenu = v, v => Me.isPlayerDead = v })
            {
                set(true);
                Press(Key.F7);
                set(false);
            }
            Assert.False(Scene.Lights.areLightsOn);
        }

        [Fact]
        public void TerminalKeyStoresTheTerminalThenUnstoresItIntoBuildMode()
        {
            Press(Key.F8);
            Assert.Equal(-500f, Scene.Terminal.transform.position.y);
            Assert.True(TerminalUnlockable.inStorage);

            Press(Key.F8);
            Assert.False(TerminalUnlockable.inStorage);
            Assert.True(Scene.Build.InBuildMode);
            Assert.Equal(Vector3.zero, Scene.Build.ghostObject.eulerAngles);
        }

        [Fact]
        public void UnstoreKeyReturnsTheFirstStoredItemIntoBuildModeOnceSpawned()
        {
            // AddStored(3) puts unlockable 3 into storage and returns its object.
            var television = Scene.AddStored(3);
            Press(Key.F6);
            Assert.False(Scene.Round.unlockablesList.unlockables[3].inStorage);
            Assert.True(television.gameObject.activeInHierarchy && Scene.Build.InBuildMode);
        }

        [Fact]
        public void ArrowKeysTurnTheGhostAndEndResetsIt_TheTipShowsOnceOrEveryTime()
        {
            Scene.AddStored(3);
            Press(Key.F6);
            // One more frame lets the unstored object spawn before the arrow keys turn it.
            Frame.Step();
            Press(Key.UpArrow);
            Press(Key.RightArrow);
            // Each arrow press turns the ghost 90 degrees: Up about x, Right about z.
            Assert.Equal(new Vector3(90, 0, 90), Scene.Build.ghostObject.eulerAngles);
            Press(Key.End);
            Assert.Equal(Vector3.zero, Scene.Build.ghostObject.eulerAngles);

            // Leaving and re-entering build mode must not show the rotation tip again while
            // RotationTipEveryTime is off; once it is on, re-entry shows it a second time.
            Scene.Build.InBuildMode = false;
            Frame.Step();
            Scene.Build.InBuildMode = true;
            Frame.Step();
            Assert.Equal(new[] { "MOVING OBJECTS" }, Scene.Hud.tipsShown);

            Plugin.Instance.RotationTipEveryTime.Value = true;
            Scene.Build.InBuildMode = false;
            Frame.Step();
            Scene.Build.InBuildMode = true;
            Frame.Step();
            Assert.Equal(2, Scene.Hud.tipsShown.Count);
        }

        [Fact]
        public void CleanStoresPlacedEmptyShipObjects_OnTheHostOnly()
        {
            Assert.Equal("Stored 1 'Teleporter'(s).", Type("clean tele"));
            Assert.Equal("Could not find a storable object matching 'tele' on the ship.", Type("clean tele"));

            var closet = Object.FindObjectsOfType<PlaceableShipObject>().Single(p => p.unlockableID == 2);
            // With an item parented to the closet, clean all stores nothing.
            HostScene.Spawn<GrabbableObject>("Flask").transform.parent = closet.transform;
            Assert.Equal("Stored 0 objects.", Type("clean all"));
            Scene.Network.IsHost = false;
            Assert.Equal("Only the host can clean ship objects.", Type("clean all"));
        }

        [Fact]
        public void MoneySetsOrAdjustsTheCredits_OnlyWhenEnabledOnTheHost()
        {
            Assert.Equal("The money command is disabled (EnableMoneyCommand).", Type("money 900"));
            Plugin.Instance.EnableMoneyCommand.Value = true;
            // 900 sets the credits, then +100 and −300 adjust them: 900 + 100 − 300 = 700; −1000
            // from 700 stops at 0 rather than going negative.
            Type("money 900");
            Assert.Equal(900, Scene.Terminal.groupCredits);
            Type("money +100");
            Type("money -300");
            Assert.Equal("Group credits set to 700.", Scene.Terminal.currentNode.displayText.Trim());
            Assert.Equal(700, Scene.Terminal.groupCredits);
            Assert.Equal("Group credits set to 0.", Type("money -1000"));
            Assert.Equal(0, Scene.Terminal.groupCredits);
            Assert.StartsWith("Usage", Type("money lots"));

            Scene.Network.IsHost = false;
            Assert.Equal("Only the host can change the credits.", Type("money 5"));
            Assert.Equal(0, Scene.Terminal.groupCredits);
        }

        [Fact]
        public void LobbyIsListedAsVanillaWhenForcedOrAlone()
        {
            // With only this plugin loaded the lobby counts as vanilla; another plugin makes it
            // modded unless ForceVanillaLobby is on.
            Assert.Equal(ModdedState.NotModded, ModdedCheck.GetModdedState());

            Chainloader.PluginInfos["other.plugin"] = new PluginInfo();
            try
            {
                Assert.Equal(ModdedState.Modded, ModdedCheck.GetModdedState());
                Assert.Contains("Other mods detected", Log.ToString());
                Plugin.Instance.ForceVanillaLobby.Value = true;
                Assert.Equal(ModdedState.NotModded, ModdedCheck.GetModdedState());
            }
            finally
            {
                // Chainloader.PluginInfos is static, so the extra entry must be removed even when
                // an assertion fails.
                Chainloader.PluginInfos.Remove("other.plugin");
            }
        }
    }
}
