/*
 * Holds the host's ban list and the lookups from netcode client ids to Steam ids. Init fills the
 * in-memory set from the built-in IDs, the ExtraBlacklist config entry and the kick-list file, and
 * Ban adds to that set and optionally appends to the file. SteamIdOf reads the Steam id from the
 * Facepunch transport connection. ResolveSteamId falls back to a cache and then to the player
 * scripts. Disconnect and Punish both kick through NetworkManager, and only Punish also bans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using Netcode.Transports.Facepunch;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;

namespace AntiHacker
{
    internal static class Security
    {
        /// <summary>
        /// Set by the plugin's RPC prefix and cleared by its finalizer, so it is non-null only
        /// while an RPC is being handled.
        /// </summary>
        public static ulong? CurrentSender;

        /// <summary>
        /// Lifetime of a PendingJoins entry, in seconds of realtimeSinceStartup.
        /// </summary>
        private const float PendingLifetime = 120f;

        /// <summary>
        /// Added to the ban set on every Init, independent of config and file.
        /// </summary>
        public static readonly ulong[] DefaultBlacklist = new ulong[] { 76561199295933088ul, 76561198638639114ul, 76561198261558175ul };

        /// <summary>
        /// Private, so new IDs can only be added through Ban, which also handles persistence.
        /// </summary>
        private static readonly HashSet<ulong> banned = new HashSet<ulong>();

        /// <summary>
        /// Keyed by Steam id, with the join time as value. It is written by the lobby join handler
        /// and pruned on leave and by PurgePending.
        /// </summary>
        public static readonly Dictionary<ulong, float> PendingJoins = new Dictionary<ulong, float>();

        /// <summary>
        /// Maps netcode client id to Steam id. It is filled only when a live transport lookup
        /// succeeds, and it lets later lookups still resolve the Steam id after the live lookup
        /// returns 0.
        /// </summary>
        public static readonly Dictionary<ulong, ulong> ClientSteamIds = new Dictionary<ulong, ulong>();

        public static string KickListPath => Path.Combine(Application.persistentDataPath, "AntiHacker_KickList.txt");

        public static void Init()
        {
            // Clearing first makes Init repeatable without keeping stale IDs.
            banned.Clear();

            foreach (ulong id in DefaultBlacklist)
            {
                banned.Add(id);
            }

            // Splitting on all three separators with RemoveEmptyEntries turns "1, 2;3" into "1",
            // "2" and "3".
            foreach (string entry in Plugin.Instance.ExtraBlacklist.Value.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (ulong.TryParse(entry.Trim(), out ulong id))
                {
                    banned.Add(id);
                }
            }

            try
            {
                if (File.Exists(KickListPath))
                {
                    // One ID per line is expected, and unparsable lines are skipped. If reading
                    // fails, the built-in and config IDs are still in the set.
                    foreach (string line in File.ReadAllLines(KickListPath))
                    {
                        if (ulong.TryParse(line.Trim(), out ulong id))
                        {
                            banned.Add(id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Failed reading kick list: {ex}");
            }

            Plugin.Log.LogInfo($"AntiHacker: {banned.Count} Steam IDs on the ban list.");
        }

        public static bool IsBanned(ulong steamId)
        {
            // Zero stands for an unknown Steam id throughout this class and is never treated as
            // banned.
            return steamId != 0ul && banned.Contains(steamId);
        }

        public static void Ban(ulong steamId, string reason)
        {
            if (steamId == 0ul)
            {
                return;
            }

            // Add returns false for a duplicate. The warning is still logged, but the file is not
            // written a second time.
            bool added = banned.Add(steamId);
            Plugin.Log.LogWarning($"AUTOBAN {steamId}: {reason}");

            if (!added || !Plugin.Instance.PersistKickList.Value)
            {
                return;
            }

            try
            {
                File.AppendAllText(KickListPath, steamId.ToString() + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Failed writing kick list: {ex}");
            }
        }

        public static void PurgePending()
        {
            List<ulong> expired = null;

            // Expired keys are collected first, because removing from the dictionary while
            // enumerating it would throw.
            foreach (KeyValuePair<ulong, float> pending in PendingJoins)
            {
                // An entry stamped at 10 s and checked at 131 s has age 121 > 120 and is removed.
                if (Time.realtimeSinceStartup - pending.Value > PendingLifetime)
                {
                    if (expired == null)
                    {
                        expired = new List<ulong>();
                    }
                    expired.Add(pending.Key);
                }
            }

            if (expired != null)
            {
                foreach (ulong id in expired)
                {
                    PendingJoins.Remove(id);
                }
            }
        }

        public static ulong SteamIdOf(NetworkManager manager, ulong clientId)
        {
            try
            {
                if (manager == null || manager.ConnectionManager == null)
                {
                    return 0ul;
                }

                ConnectionInfo info = default(ConnectionInfo);
                // A Steam id is found only when the transport is Facepunch, the client id maps to
                // a connected transport client, and Steam reports a Steam identity for that
                // connection; any other outcome gives 0.
                FacepunchTransport transport = manager.NetworkConfig.NetworkTransport as FacepunchTransport;

                if (transport != null
                    && transport.connectedClients.TryGetValue(manager.ConnectionManager.ClientIdToTransportId(clientId), out FacepunchTransport.Client client)
                    && SteamNetworkingSockets.Internal.GetConnectionInfo(client.connection, ref info)
                    && info.identity.IsSteamId)
                {
                    return info.identity.SteamId.Value;
                }

                return 0ul;
            }
            catch
            {
                return 0ul;
            }
        }

        public static ulong SteamIdOf(ulong clientId)
        {
            return SteamIdOf(NetworkManager.Singleton, clientId);
        }

        /// <summary>
        /// Resolution order: a live transport lookup (cached on success), then the cache, then a
        /// player script whose actualClientId matches. A match from the player script is returned
        /// but not cached.
        /// </summary>
        public static ulong ResolveSteamId(ulong clientId)
        {
            ulong steamId = SteamIdOf(clientId);
            if (steamId != 0ul)
            {
                ClientSteamIds[clientId] = steamId;
                return steamId;
            }

            if (ClientSteamIds.TryGetValue(clientId, out steamId) && steamId != 0ul)
            {
                return steamId;
            }

            if (StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null)
            {
                foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                {
                    if (player != null && player.actualClientId == clientId && player.playerSteamId != 0ul)
                    {
                        return player.playerSteamId;
                    }
                }
            }

            return 0ul;
        }

        /// <summary>
        /// Kicks without banning, and only when the given manager is the server; the Steam id is
        /// resolved only for the log text.
        /// </summary>
        public static void Disconnect(NetworkManager manager, ulong clientId, string reason)
        {
            ulong steamId = ResolveSteamId(clientId);
            string who = steamId != 0ul ? $"Steam user {steamId}" : $"client {clientId}";
            Plugin.Log.LogWarning("AntiHacker: Disconnected " + who + ": " + reason);

            try
            {
                if (manager != null && manager.IsServer)
                {
                    manager.DisconnectClient(clientId);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Failed to disconnect {clientId}: {ex}");
            }
        }

        /// <summary>
        /// Bans first when a Steam id can be resolved, then disconnects through
        /// NetworkManager.Singleton. With no Steam id, the client is only disconnected and can
        /// rejoin.
        /// </summary>
        public static void Punish(ulong clientId, string reason)
        {
            Plugin.Log.LogWarning($"HACK ATTEMPT from clientId {clientId}: {reason}");

            ulong steamId = ResolveSteamId(clientId);
            if (steamId != 0ul)
            {
                Ban(steamId, reason);
            }
            else
            {
                Plugin.Log.LogWarning($"No real Steam ID known for clientId {clientId}; disconnecting only.");
            }

            try
            {
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                {
                    NetworkManager.Singleton.DisconnectClient(clientId);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Failed to disconnect {clientId}: {ex}");
            }
        }
    }
}
