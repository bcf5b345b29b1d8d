/*
 * Shared anti-cheat state and actions. Init builds a set of banned Steam IDs from a built-in list,
 * the ExtraBlacklist setting and a kick-list file; until it runs the set is empty and IsBanned
 * returns false for every ID. PendingJoins and ClientSteamIds are read and written during
 * connection approval, and CurrentSender is read by RpcGuard. Ban adds to the set and appends new
 * IDs to the file when persistence is on. Punish maps a network client to a Steam ID, bans it and
 * disconnects the client.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace AntiHacker
{
    internal static class Security
    {
        // Always banned, independent of the kick list file.
        public static readonly ulong[] DefaultBlacklist =
        {
            76561199295933088,
            76561198638639114,
        };

        /// <summary>
        /// Holds every banned Steam ID for this process; IsBanned never checks 0 against it.
        /// </summary>
        private static readonly HashSet<ulong> banned = new HashSet<ulong>();

        // Pending joins from Steam: claimed Steam ID -> timestamp.
        public static readonly Dictionary<ulong, float> PendingJoins = new Dictionary<ulong, float>();
        /// <summary>
        /// Maps a network client ID to the Steam ID recorded when that client was approved.
        /// </summary>
        public static readonly Dictionary<ulong, ulong> ClientSteamIds = new Dictionary<ulong, ulong>();

        /// <summary>
        /// Null means no sender is known, which RpcGuard.IsRemote treats as a local call.
        /// </summary>
        public static ulong? CurrentSender = null;

        public static string KickListPath =>
            Path.Combine(Application.persistentDataPath, "AntiHacker_KickList.txt");

        public static void Init()
        {
            // Clearing first lets Init run again and rebuild the set from its three sources.
            banned.Clear();
            foreach (ulong id in DefaultBlacklist) banned.Add(id);
            // Tokens may be separated by commas, semicolons or spaces; any token that does not
            // parse as an unsigned number is ignored.
            foreach (var s in Plugin.Instance.ExtraBlacklist.Value.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (ulong.TryParse(s.Trim(), out ulong id)) banned.Add(id);
            }
            try
            {
                // The file holds one ID per line; a read failure is logged and leaves the default
                // and config entries in place.
                if (File.Exists(KickListPath))
                    foreach (var line in File.ReadAllLines(KickListPath))
                        if (ulong.TryParse(line.Trim(), out ulong id)) banned.Add(id);
            }
            catch (Exception e) { Plugin.Log.LogError($"Failed reading kick list: {e}"); }
            Plugin.Log.LogInfo($"AntiHacker: {banned.Count} Steam IDs on the ban list.");
        }

        public static bool IsBanned(ulong steamId) => steamId != 0 && banned.Contains(steamId);

        public static void Ban(ulong steamId, string reason)
        {
            if (steamId == 0) return;
            bool added = banned.Add(steamId);
            Plugin.Log.LogWarning($"AUTOBAN {steamId}: {reason}");
            // An ID already in the set is logged but not appended again, so the file gains no
            // duplicate lines.
            if (!added || !Plugin.Instance.PersistKickList.Value) return;
            try { File.AppendAllText(KickListPath, steamId + Environment.NewLine); }
            catch (Exception e) { Plugin.Log.LogError($"Failed writing kick list: {e}"); }
        }

        /// <summary>
        /// In seconds of realtimeSinceStartup: a join recorded at 10 is purged by any call after
        /// 130.
        /// </summary>
        private const float PendingLifetime = 120f;
        public static void PurgePending()
        {
            // Keys are collected first because a Dictionary cannot be changed while it is being
            // enumerated.
            List<ulong> stale = null;
            foreach (var kv in PendingJoins)
                if (Time.realtimeSinceStartup - kv.Value > PendingLifetime)
                    (stale ??= new List<ulong>()).Add(kv.Key);
            if (stale != null) foreach (var k in stale) PendingJoins.Remove(k);
        }

        /// <summary>A guarded RPC came from a forbidden client: ban and disconnect.</summary>
        public static void Punish(ulong clientId, string reason)
        {
            Plugin.Log.LogWarning($"HACK ATTEMPT from clientId {clientId}: {reason}");

            // Ban the real Steam account behind this client.
            if (!ClientSteamIds.TryGetValue(clientId, out ulong sid) || sid == 0)
            {
                if (StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null)
                {
                    foreach (var p in StartOfRound.Instance.allPlayerScripts)
                    {
                        if (p != null && p.actualClientId == clientId && p.playerSteamId != 0)
                        {
                            sid = p.playerSteamId;
                            break;
                        }
                    }
                }
            }

            if (sid != 0) Ban(sid, reason);
            else Plugin.Log.LogWarning($"No real Steam ID known for clientId {clientId}; disconnecting only.");

            try
            {
                // A disconnect is attempted only on the server; a failure is logged and the ban
                // still stands.
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                    NetworkManager.Singleton.DisconnectClient(clientId);
            }
            catch (Exception e) { Plugin.Log.LogError($"Failed to disconnect {clientId}: {e}"); }
        }
    }
}
