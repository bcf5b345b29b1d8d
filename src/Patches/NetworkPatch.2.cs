/*
 * Host-side connection screening. A prefix on GameNetworkManager.ConnectionApproval compares the
 * Steam ID a joining client puts in its payload with the accounts in Security.PendingJoins. It
 * rejects banned, mismatched and duplicate identities, and records the accepted ID in
 * Security.ClientSteamIds. A postfix on StartOfRound.KickPlayer then bans the Steam ID of whoever
 * the host kicks, preferring the ID stored at approval, so the kick lasts through Security's ban
 * list.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Linq;
using System.Text;
using Unity.Netcode;
using UnityEngine;

namespace AntiHacker.Patches
{
    [HarmonyPatch(typeof(GameNetworkManager))]
    internal class NetworkPatch
    {
        /// <summary>Rejects the connection and sets the reason shown to the client.</summary>
        static void Reject(NetworkManager.ConnectionApprovalResponse response, string reason)
        {
            // Pending is cleared so this response is final rather than waiting for a later
            // decision; Approved false with no player object means the client never spawns.
            response.Reason = reason;
            response.CreatePlayerObject = false;
            response.Approved = false;
            response.Pending = false;
        }

        [HarmonyPatch("ConnectionApproval")]
        [HarmonyPrefix]
        private static bool ConnectionApprovalPrefix(
            GameNetworkManager __instance,
            NetworkManager.ConnectionApprovalRequest request,
            NetworkManager.ConnectionApprovalResponse response)
        {
            try
            {
                // Returning true lets vanilla approval run unchanged, so this check skips the
                // host's own connection, non-host peers and non-Steam games.
                if (!NetworkManager.Singleton.IsHost) return true;

                ulong clientId = request.ClientNetworkId;
                if (clientId == NetworkManager.Singleton.LocalClientId) return true;
                if (__instance.disableSteam) return true; // Steam IDs only exist in Steam games

                // Expired entries are dropped first so an old pending join cannot be paired with
                // this request.
                Security.PurgePending();
                ulong claimed = 0;
                // A null payload becomes an empty string and only the second comma-separated field
                // is read: a payload "x,123" gives claimed 123, while a missing or non-numeric
                // field leaves claimed at 0.
                string[] data = Encoding.ASCII.GetString(request.Payload ?? Array.Empty<byte>()).Split(',');
                if (data.Length >= 2) ulong.TryParse(data[1], out claimed);

                // Authoritative Steam identity = the Steam account whose P2P packets delivered this join.
                ulong realSteamId = 0;
                // With several pending entries and an unmatched claim, no single account can be
                // chosen, so realSteamId stays 0.
                bool claimMatchesReal = claimed != 0 && Security.PendingJoins.ContainsKey(claimed);
                if (claimMatchesReal) realSteamId = claimed;
                else if (Security.PendingJoins.Count == 1) foreach (var kv in Security.PendingJoins) realSteamId = kv.Key;

                Plugin.Log.LogInfo($"AntiHacker: approval clientId={clientId} payloadId={claimed} realId={realSteamId} pending={Security.PendingJoins.Count}");

                // 1) Banned player — block regardless of what they claim.
                if (Security.IsBanned(claimed) || Security.IsBanned(realSteamId))
                {
                    Plugin.Log.LogWarning($"Blocked banned player. payload={claimed} real={realSteamId}");
                    // When realSteamId is 0 this Remove finds nothing.
                    Security.PendingJoins.Remove(realSteamId);
                    Reject(response, "You have been permanently kicked from this lobby.");
                    return false;
                }

                // An empty PendingJoins gives no evidence either way, so the join falls through to
                // the later checks.
                if (!claimMatchesReal && Security.PendingJoins.Count > 0)
                {
                    Plugin.Log.LogWarning($"Hacker detected! Claimed Steam ID {claimed} did not join the lobby (real: {realSteamId}).");
                    // A ban is issued only when exactly one pending account could be identified.
                    if (realSteamId != 0) Security.Ban(realSteamId, $"Spoofed Steam ID {claimed}");
                    Security.PendingJoins.Remove(realSteamId);
                    Reject(response, "Spoofed Steam ID detected. Connection rejected.");
                    return false;
                }

                if (claimed != 0 && Security.ClientSteamIds.ContainsValue(claimed))
                {
                    foreach (var kvp in Security.ClientSteamIds)
                    {
                        // ClientSteamIds can still hold IDs of clients that have left, so a match
                        // only counts while that client is still connected.
                        if (kvp.Value == claimed && NetworkManager.Singleton.ConnectedClients.ContainsKey(kvp.Key))
                        {
                            Plugin.Log.LogWarning($"Duplicate Steam ID {claimed} already connected as client {kvp.Key}.");
                            if (realSteamId != 0 && realSteamId != claimed)
                                Security.Ban(realSteamId, "Impersonating connected player " + claimed);
                            Reject(response, "Duplicate connection rejected.");
                            return false;
                        }
                    }
                }

                // 3) Clean join — remember the Steam account behind this client for the session.
                ulong stored = realSteamId != 0 ? realSteamId : claimed;
                if (stored != 0)
                {
                    Security.ClientSteamIds[clientId] = stored;
                    // Removing the pending entry stops a second connection from reusing the same
                    // join.
                    Security.PendingJoins.Remove(stored);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Error in ConnectionApprovalPrefix: {e}");
                // Any exception fails closed: the client is rejected rather than let through
                // without checks.
                Reject(response, "Connection could not be verified.");
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(StartOfRound))]
    internal class StartOfRoundPatch
    {
        [HarmonyPatch("KickPlayer")]
        [HarmonyPostfix]
        private static void KickPlayerPostfix(StartOfRound __instance, int playerObjToKick)
        {
            // Only the server keeps the ban list, so clients return at once.
            if (!__instance.IsServer) return;
            try
            {
                if (GameNetworkManager.Instance.disableSteam) return;
                PlayerControllerB targetPlayer = __instance.allPlayerScripts[playerObjToKick];
                ulong realId = targetPlayer.playerSteamId;
                // The ID recorded at approval replaces playerSteamId when one exists for this
                // client.
                if (Security.ClientSteamIds.TryGetValue(targetPlayer.actualClientId, out ulong stored)) realId = stored;
                if (realId > 0) Security.Ban(realId, "Kicked by host");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Error capturing kicked player: {e}");
            }
        }
    }
}
