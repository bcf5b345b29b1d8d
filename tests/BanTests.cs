/*
 * Tests of the ban list and of connection screening: where bans are loaded from and saved to, how
 * lobby joins stay pending until they connect or leave, which approval requests are refused, and
 * what kick, punish and disconnect do to a player. Security keeps its lists in static state that
 * outlives each test's scene, so the constructor resets the kick-list file, the extra blacklist
 * and both tables before every test.
 */
using System.IO;
using System.Linq;
using System.Text;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace AntiHacker.Tests
{
    public class BanTests : HostTest
    {
        /// <summary>
        /// Fixed IDs below the ones HostTest.NewSteamId hands out, so they never meet a player
        /// joined through JoinClient.
        /// </summary>
        const ulong Joiner = 76561190000000500ul, Other = 76561190000000501ul;

        /// <summary>
        /// The file and the setting are cleared before Init, so it loads nothing left behind by an
        /// earlier test.
        /// </summary>
        public BanTests()
        {
            File.Delete(Security.KickListPath);
            Plugin.Instance.ExtraBlacklist.Value = "";
            Security.Init();
            Security.PendingJoins.Clear();
            Security.ClientSteamIds.Clear();
        }

        /// <summary>
        /// The response starts approved, so a false result means the callback refused; the payload
        /// carries the claimed Steam ID after a comma, and that claim may differ from the identity
        /// clientId connected under.
        /// </summary>
        NetworkManager.ConnectionApprovalResponse Approve(ulong clientId, ulong claimed)
        {
            var response = new NetworkManager.ConnectionApprovalResponse { Approved = true };
            var request = new NetworkManager.ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = Encoding.ASCII.GetBytes($"v73,{claimed}") };
            Scene.Network.ConnectionApprovalCallback(request, response);
            return response;
        }

        [Fact]
        public void BanListJoinsSettingFileAndNewBansAcrossARestart()
        {
            // Bans come from three places: the file (33), the setting, where commas and semicolons
            // both separate entries (11 and 22), and the built-in DefaultBlacklist.
            File.WriteAllText(Security.KickListPath, "33\n");
            Plugin.Instance.ExtraBlacklist.Value = "11, 22;x";
            Security.Init();
            Assert.True(Banned(11) && Banned(22) && Banned(33) && Banned(Security.DefaultBlacklist[2]));

            // A repeated ban is written to the file only once, and it survives a fresh Init, as
            // after a restart.
            Security.Ban(44, "test");
            Security.Ban(44, "again");
            Assert.Single(File.ReadAllLines(Security.KickListPath), "44");
            Security.Init();
            Assert.True(Banned(44));
        }

        [Fact]
        public void WithoutPersistKickListABanLastsUntilRestart()
        {
            Plugin.Instance.PersistKickList.Value = false;
            Security.Ban(55, "test");
            Assert.True(Banned(55));
            Assert.False(File.Exists(Security.KickListPath));
            Security.Init();
            Assert.False(Banned(55));
        }

        [Fact]
        public void LobbyJoinIsPendingUntilItLeaves()
        {
            // The newline in the first check proves that Joiner's log line has no (BANNED) suffix;
            // carriage returns are stripped so the check holds with either line ending.
            Security.Ban(Other, "test");
            SteamMatchmaking.MemberJoined(new Lobby(), new Friend(Joiner));
            SteamMatchmaking.MemberJoined(new Lobby(), new Friend(Other));
            Assert.Contains($"lobby join {Joiner}\n", Log.ToString().Replace("\r", ""));
            Assert.Contains($"lobby join {Other} (BANNED)", Log.ToString());

            SteamMatchmaking.MemberLeft(new Lobby(), new Friend(Joiner));
            Assert.Equal(new[] { Other }, Security.PendingJoins.Keys);
        }

        [Fact]
        public void PendingJoinsExpireAfterTwoMinutes()
        {
            // Values are join times on realtimeSinceStartup: the entry 121 seconds old is purged
            // and the one 100 seconds old is kept.
            Security.PendingJoins[Joiner] = Time.realtimeSinceStartup - 121f;
            Security.PendingJoins[Other] = Time.realtimeSinceStartup - 100f;
            Security.PurgePending();
            Assert.Equal(new[] { Other }, Security.PendingJoins.Keys);
        }

        [Fact]
        public void CleanJoinIsApprovedAndRecorded()
        {
            SteamMatchmaking.MemberJoined(new Lobby(), new Friend(Joiner));
            var clientId = Scene.Connect(Joiner, out _);
            Assert.True(Approve(clientId, Joiner).Approved);
            Assert.Equal(Joiner, Security.ClientSteamIds[clientId]);
            Assert.Empty(Security.PendingJoins);
        }

        [Fact]
        public void BannedOrKickedIdsAreRefused()
        {
            // A banned ID is refused both as the claim and as the transport identity; only the
            // second case is checked for the permanent-kick reason.
            Security.Ban(Other, "test");
            Assert.False(Approve(Scene.Connect(Joiner, out _), Other).Approved);
            var refused = Approve(Scene.Connect(Other, out _), Joiner);
            Assert.Equal("You have been permanently kicked from this lobby.", refused.Reason);

            Scene.Round.KickedClientIds.Add(Joiner);
            Assert.False(Approve(Scene.Connect(Joiner, out _), Joiner).Approved);
        }

        [Fact]
        public void ClaimOtherThanTheTransportIdentityIsRefusedAndBanned()
        {
            // The connection's own transport identity is the one banned, not the ID it claimed.
            var response = Approve(Scene.Connect(Joiner, out _), Other);
            Assert.False(response.Approved);
            Assert.Equal("Spoofed Steam ID detected. Connection rejected.", response.Reason);
            Assert.True(Banned(Joiner));
            Assert.False(Banned(Other));
        }

        [Fact]
        public void WithoutTransportIdentityAClaimThatNeverJoinedIsRefused()
        {
            SteamMatchmaking.MemberJoined(new Lobby(), new Friend(Joiner));
            var clientId = Scene.Connect(Joiner, out var transportId);
            // With the transport entry gone, the claim of Other, who never joined the lobby, is
            // refused, and Joiner, whose connection it is, is still banned.
            Scene.Transport.connectedClients.Remove(transportId);

            Assert.False(Approve(clientId, Other).Approved);
            Assert.True(Banned(Joiner));
        }

        [Fact]
        public void SecondConnectionUnderAConnectedIdIsRefused()
        {
            var first = Scene.Join(Joiner);
            // Filled in by hand so that the first connection already counts as Joiner's.
            Security.ClientSteamIds[first.actualClientId] = Joiner;
            var second = Scene.Connect(Joiner, out _);
            Assert.Equal("Duplicate connection rejected.", Approve(second, Joiner).Reason);
        }

        [Fact]
        public void HostKickBansThePlayer()
        {
            var player = Scene.Join(Joiner);
            Scene.Round.KickPlayer(1);
            Assert.True(Banned(Joiner));
            Assert.False(Connected(player));
        }

        [Fact]
        public void KickBansNothingOnAClientOrWithoutSteam()
        {
            // Neither the kick made with Steam disabled nor the one made while not the server may
            // ban.
            Scene.Join(Other);
            Scene.Game.disableSteam = true;
            Scene.Round.KickPlayer(1);
            Scene.Game.disableSteam = false;
            Scene.Network.IsServer = false;
            Scene.Round.KickPlayer(1);
            Assert.False(Banned(Other));
        }

        [Fact]
        public void PunishBansAndDisconnects_DisconnectOnlyDisconnects()
        {
            var cheat = Scene.Join(Joiner);
            Security.Punish(cheat.actualClientId, "test");
            Assert.True(Banned(Joiner));
            Assert.False(Connected(cheat));

            var flooder = Scene.Join(Other);
            Security.Disconnect(Scene.Network, flooder.actualClientId, "flood");
            Assert.False(Banned(Other));
            Assert.False(Connected(flooder));
        }

        [Fact]
        public void PunishWithoutAnySteamIdOnlyDisconnects()
        {
            // Steam ID 0 leaves nothing to ban, so Punish only disconnects and logs that.
            var unknown = Scene.Join(0);
            Security.Punish(unknown.actualClientId, "test");
            Assert.False(Connected(unknown));
            Assert.Contains("disconnecting only", Log.ToString());
        }
    }
}
