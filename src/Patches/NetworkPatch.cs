/*
 * Screens every incoming connection on the host before the game's own approval runs. It compares
 * the Steam ID the client claims in its payload with the ID the transport reports and with pending
 * lobby joins. Banned or kicked IDs, mismatched IDs, claims with no matching join, and duplicates
 * of a connected player are rejected, some of them with a ban. Accepted clients are recorded in
 * Security.ClientSteamIds and removed from PendingJoins.
 */
using HarmonyLib;
using System;
using System.Text;
using Unity.Netcode;
using UnityEngine;

namespace AntiHacker.Patches;

[HarmonyPatch(typeof(GameNetworkManager))]
class NetworkPatch
{
    /// <summary>
    /// Clearing Pending ends the approval at once with a denial and no player object.
    /// </summary>
    static void Reject(NetworkManager.ConnectionApprovalResponse response, string reason)
    {
        response.Reason = reason;
        response.CreatePlayerObject = false;
        response.Approved = false;
        response.Pending = false;
    }

    /// <summary>
    /// Returning false skips the game's approval and keeps the rejection. Returning true lets the
    /// game's approval run, which also happens after any exception.
    /// </summary>
    [HarmonyPatch("ConnectionApproval")]
    [HarmonyPrefix]
    static bool ConnectionApprovalPrefix(GameNetworkManager __instance, NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        try
        {
            // Only the host screens connections; its own connection and non-Steam sessions pass
            // unchecked.
            if (!NetworkManager.Singleton.IsHost) return true;

            ulong clientId = request.ClientNetworkId;
            if (clientId == NetworkManager.Singleton.LocalClientId) return true;
            if (__instance.disableSteam) return true;

            Security.PurgePending();

            // The second field of the payload is the Steam ID the client claims, which it can forge.
            ulong payloadId = 0UL;
            if (request.Payload != null && request.Payload.Length > 0)
            {
                string[] parts = Encoding.ASCII.GetString(request.Payload).Split(',');
                // A missing or unparsable second field leaves payloadId at 0, which means no
                // claim.
                if (parts.Length >= 2)
                    ulong.TryParse(parts[1], out payloadId);
            }

            ulong socketId = Security.SteamIdOf(NetworkManager.Singleton, clientId);
            ulong trustedId = socketId;
            bool pendingMatch = payloadId != 0UL && Security.PendingJoins.ContainsKey(payloadId);

            // Without a transport identity, fall back to the claimed ID if it has a pending join,
            // or to the only pending join.
            if (trustedId == 0UL)
            {
                // Example: with no socket ID, a claim of 5 that is not pending and a single
                // pending join of 7, trustedId becomes 7, and the check below then bans 7 and
                // rejects the connection.
                if (pendingMatch) trustedId = payloadId;
                else if (Security.PendingJoins.Count == 1)
                    foreach (var kv in Security.PendingJoins) trustedId = kv.Key;
            }

            Plugin.Log.LogInfo($"AntiHacker: approval clientId={clientId} payloadId={payloadId} socketId={socketId} realId={trustedId} pending={Security.PendingJoins.Count}");

            bool isKickedById = StartOfRound.Instance != null &&
                                ((trustedId != 0UL && StartOfRound.Instance.KickedClientIds.Contains(trustedId)) ||
                                 (payloadId != 0UL && StartOfRound.Instance.KickedClientIds.Contains(payloadId)));

            if (Security.IsBanned(payloadId) || Security.IsBanned(trustedId) || isKickedById)
            {
                Plugin.Log.LogWarning($"Blocked banned/kicked player. payload={payloadId} real={trustedId}");
                Security.PendingJoins.Remove(trustedId);
                Reject(response, "You have been permanently kicked from this lobby.");
                return false;
            }

            // When both IDs are known they must agree, and it is the transport's ID that gets
            // banned.
            if (socketId != 0UL && payloadId != 0UL && payloadId != socketId)
            {
                Plugin.Log.LogWarning($"Hacker detected! Socket Steam ID {socketId} claimed spoofed payload Steam ID {payloadId}.");
                Security.Ban(socketId, $"Spoofed Steam ID {payloadId}");
                Security.PendingJoins.Remove(socketId);
                Reject(response, "Spoofed Steam ID detected. Connection rejected.");
                return false;
            }

            // No transport identity and the claimed ID never showed up in a join request while
            // other joins are pending.
            if (socketId == 0UL && !pendingMatch && Security.PendingJoins.Count > 0)
            {
                Plugin.Log.LogWarning($"Hacker detected! Claimed Steam ID {payloadId} did not join the lobby (real: {trustedId}).");
                if (trustedId != 0UL) Security.Ban(trustedId, $"Spoofed Steam ID {payloadId}");
                Security.PendingJoins.Remove(trustedId);
                Reject(response, "Spoofed Steam ID detected. Connection rejected.");
                return false;
            }

            // A claimed ID that is already mapped to a still-connected client is refused. The
            // newcomer is banned only if its own ID is known and differs from the claim.
            if (payloadId != 0UL && Security.ClientSteamIds.ContainsValue(payloadId))
            {
                foreach (var kvp in Security.ClientSteamIds)
                {
                    if (kvp.Value == payloadId && NetworkManager.Singleton.ConnectedClients.ContainsKey(kvp.Key))
                    {
                        Plugin.Log.LogWarning($"Duplicate Steam ID {payloadId} already connected as client {kvp.Key}.");
                        if (trustedId != 0UL && trustedId != payloadId)
                            Security.Ban(trustedId, $"Impersonating connected player {payloadId}");
                        Reject(response, "Duplicate connection rejected.");
                        return false;
                    }
                }
            }

            // The transport-backed ID is preferred; a bare claim is recorded only when nothing
            // better exists.
            ulong registeredId = trustedId != 0UL ? trustedId : payloadId;
            if (registeredId != 0UL)
            {
                Security.ClientSteamIds[clientId] = registeredId;
                Security.PendingJoins.Remove(registeredId);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Error in ConnectionApprovalPrefix: {ex}");
        }
        return true;
    }
}
