/*
 * Provides helpers that RPC patches call on the server to judge a client's request. They report
 * who sent it, whether it arrives too often, whether a position lies in or near the ship, whether
 * the sender may pull the ship lever, and whether a credit value is plausible. Two per-sender
 * lists of timestamps are the only state, and each gives a sliding one-second window. A failing
 * check either punishes through Security.Punish or only logs, and callers act on the bool that is
 * returned.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using System;
using Unity.Netcode;
using UnityEngine;

namespace AntiHacker.Patches;

// Shared checks for RPCs sent by clients.
internal static class RpcGuard
{
    static readonly Dictionary<ulong, List<float>> buildTimes = new();
    static readonly Dictionary<ulong, List<float>> shipGrabTimes = new();
    const int MaxCreditIncreaseBeforeBan = 1000;

    /// <summary>
    /// Returns true only on a server, while a sender is being tracked and that sender is not client
    /// 0.
    /// </summary>
    public static bool IsRemote(out ulong sender)
    {
        sender = 0UL;
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return false;
        if (Security.CurrentSender == null) return false;
        sender = Security.CurrentSender.Value;
        return sender != 0UL;
    }

    public static bool IsFinite(Vector3 v)
    {
        // NaN or infinity in any axis makes the vector fail.
        return !float.IsNaN(v.x) && !float.IsInfinity(v.x) &&
               !float.IsNaN(v.y) && !float.IsInfinity(v.y) &&
               !float.IsNaN(v.z) && !float.IsInfinity(v.z);
    }

    /// <summary>
    /// Each call records itself, even when it is over the limit, and drops stamps older than one
    /// second. With maxPerSecond 5, the sixth call within a second returns true.
    /// </summary>
    public static bool BuildRateLimited(ulong sender, int maxPerSecond, out int countInWindow)
    {
        if (!buildTimes.TryGetValue(sender, out var times))
        {
            times = new List<float>();
            buildTimes[sender] = times;
        }

        float now = Time.realtimeSinceStartup;
        times.RemoveAll(t => now - t > 1f);
        times.Add(now);
        countInWindow = times.Count;
        return countInWindow > maxPerSecond;
    }

    public static bool RateLimited(ulong sender, int maxPerSecond)
    {
        // Shares the build list, so generic rate-limited calls and build calls count against one
        // window per sender.
        return BuildRateLimited(sender, maxPerSecond, out _);
    }

    /// <summary>
    /// Uses the same window logic with its own list, so ship grabs do not share a budget with
    /// builds.
    /// </summary>
    public static bool ShipGrabRateLimited(ulong sender, int maxPerSecond, out int countInWindow)
    {
        if (!shipGrabTimes.TryGetValue(sender, out var times))
        {
            times = new List<float>();
            shipGrabTimes[sender] = times;
        }

        float now = Time.realtimeSinceStartup;
        times.RemoveAll(t => now - t > 1f);
        times.Add(now);

        countInWindow = times.Count;
        return countInWindow > maxPerSecond;
    }

    public static bool InsideShip(Vector3 pos)
    {
        // Tests against the inner room grown by 1.5 units.
        return InsideShipInnerRoom(pos, 1.5f);
    }

    public static bool InsideShipInnerRoom(Vector3 worldPos, float expand = 1f)
    {
        var sor = StartOfRound.Instance;
        if (sor == null || sor.shipInnerRoomBounds == null) return false;
        Bounds b = sor.shipInnerRoomBounds.bounds;
        b.Expand(expand);
        return b.Contains(worldPos);
    }

    public static bool InsideShipBounds(Vector3 worldPos, float expand = 4f)
    {
        var sor = StartOfRound.Instance;
        // Without ship bounds, this falls back to the inner room grown by the same amount.
        if (sor == null || sor.shipBounds == null) return InsideShipInnerRoom(worldPos, expand);
        Bounds b = sor.shipBounds.bounds;
        b.Expand(expand);
        return b.Contains(worldPos);
    }

    public static PlayerControllerB GetSenderPlayer(ulong senderClientId)
    {
        var sor = StartOfRound.Instance;
        if (sor == null || sor.allPlayerScripts == null) return null;
        foreach (PlayerControllerB player in sor.allPlayerScripts)
        {
            // Slots whose player is neither controlled nor dead are skipped even if the client ID
            // matches.
            if (player != null && player.actualClientId == senderClientId &&
                (player.isPlayerControlled || player.isPlayerDead))
                return player;
        }
        return null;
    }

    public static bool CanUseShipLever(ulong sender, string rpcName, bool isStarting, bool isEffectOnly)
    {
        // Only start requests are refused before the lobby has begun.
        if (isStarting && GameNetworkManager.Instance != null && !GameNetworkManager.Instance.gameHasStarted)
        {
            Security.Punish(sender, $"{rpcName} called before host started the lobby");
            return false;
        }

        StartMatchLever lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
        PlayerControllerB player = GetSenderPlayer(sender);
        if (player == null || player.isPlayerDead || !player.isInHangarShipRoom)
        {
            Security.Punish(sender, $"{rpcName} called while dead or outside the ship");
            return false;
        }

        if (lever != null)
        {
            float distance = Vector3.Distance(player.transform.position, lever.transform.position);
            // A sender more than 8 units from the lever is punished. When no lever is found, the
            // distance check is skipped.
            if (distance > 8f)
            {
                Security.Punish(sender, $"{rpcName} called from {distance:F1}m away from lever");
                return false;
            }
        }

        // When clients may not start or end the round, the request is dropped without punishment.
        // A real start request, as opposed to an effect-only one, also sends the lever's
        // cancel-start client RPC.
        if (!Plugin.Instance.AllowClientStartEnd.Value)
        {
            Plugin.Log.LogWarning($"AntiHacker: ignored {rpcName} from client {sender} (AllowClientStartEnd is false)");
            if (!isEffectOnly && isStarting && lever != null)
                lever.CancelStartGameClientRpc();
            return false;
        }
        return true;
    }

    public static bool IsCompanyMoon()
    {
        var sor = StartOfRound.Instance;
        if (sor == null || sor.currentLevel == null) return false;
        SelectableLevel level = sor.currentLevel;
        // Any one of the three tests is enough: the level ID, the scene name or the planet name,
        // with names matched case-insensitively.
        if (level.levelID == 3) return true;
        if (!string.IsNullOrEmpty(level.sceneName) && level.sceneName.IndexOf("Company", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        return !string.IsNullOrEmpty(level.PlanetName) && level.PlanetName.IndexOf("Gordion", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static bool RejectGrab(ref NetworkObjectReference grabbedObject)
    {
        // The reference is cleared and true is always returned.
        grabbedObject = default;
        return true;
    }

    public static bool CreditsValid(ulong sender, int newCredits, string rpcName)
    {
        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        // With no terminal there is nothing to compare against, so the value is accepted.
        if (terminal == null) return true;

        int hostCredits = terminal.groupCredits;
        // Example: the host holds 500. A value of 2000 exceeds 1500 and is punished, 800 is only
        // dropped with a warning, 400 passes, and any negative value is punished.
        if (newCredits < 0 || newCredits > hostCredits + MaxCreditIncreaseBeforeBan)
        {
            Security.Punish(sender, $"{rpcName} with invalid credits {newCredits} (host has {hostCredits})");
            return false;
        }
        if (newCredits > hostCredits)
        {
            Plugin.Log.LogWarning($"AntiHacker: dropped {rpcName} from client {sender}: credits {newCredits} > host {hostCredits}");
            return false;
        }
        return true;
    }
}
