/*
 * Helpers shared by the RPC prefixes: sender detection from Security.CurrentSender, finite-vector
 * and ship-bounds tests, sliding one-second rate limits, a company-moon test, grab neutralising,
 * and credit validation against the Terminal's groupCredits. The only state is the two static
 * timestamp dictionaries, which keep one list per sender that has been checked and persist between
 * calls.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace AntiHacker.Patches
{
    /// <summary>
    /// Shared validation for host-side RPC receivers so spoofed or malformed client
    /// RPCs never mutate server state.
    /// </summary>
    internal static class RpcGuard
    {
        public static bool IsRemote(out ulong sender)
        {
            sender = 0;
            // Off the server, or with no sender recorded, the call counts as local and the caller
            // lets vanilla run.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return false;
            if (!Security.CurrentSender.HasValue) return false;
            sender = Security.CurrentSender.Value;
            // Client ID 0 is the server's own ID in Netcode, so it is treated as local as well.
            return sender != 0;
        }

        public static bool IsFinite(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsInfinity(v.x) &&
            !float.IsNaN(v.y) && !float.IsInfinity(v.y) &&
            !float.IsNaN(v.z) && !float.IsInfinity(v.z);

        /// <summary>
        /// Per-sender timestamps for RateLimited, in seconds of realtimeSinceStartup.
        /// </summary>
        private static readonly Dictionary<ulong, List<float>> placeTimes = new Dictionary<ulong, List<float>>();

        public static bool RateLimited(ulong sender, int maxPerSecond)
        {
            if (!placeTimes.TryGetValue(sender, out var times))
            {
                times = new List<float>();
                placeTimes[sender] = times;
            }
            float now = Time.realtimeSinceStartup;
            // Entries older than one second are dropped before the new one is added. With
            // maxPerSecond 2, calls at 0.0, 0.3 and 0.6 make the third one return true; a call at
            // 1.5 keeps only 0.6 and itself, a count of 2, so it passes.
            times.RemoveAll(t => now - t > 1f);
            times.Add(now);
            return times.Count > maxPerSecond;
        }

        private static readonly Dictionary<ulong, List<float>> shipGrabTimes = new Dictionary<ulong, List<float>>();

        /// <summary>Sliding 1s window for grabs of ship objects.</summary>
        public static bool ShipGrabRateLimited(ulong sender, int maxPerSecond, out int countInWindow)
        {
            if (!shipGrabTimes.TryGetValue(sender, out var times))
            {
                times = new List<float>();
                shipGrabTimes[sender] = times;
            }
            float now = Time.realtimeSinceStartup;
            times.RemoveAll(t => now - t > 1f);
            // The current call is counted even when it ends up limited.
            times.Add(now);
            countInWindow = times.Count;
            return countInWindow > maxPerSecond;
        }

        public static bool InsideShip(Vector3 pos)
        {
            var sor = StartOfRound.Instance;
            // With no ship bounds available this defaults to true, the opposite of
            // InsideShipInnerRoom's default.
            if (sor == null || sor.shipBounds == null) return true;
            var bounds = sor.shipBounds.bounds;
            // Bounds.Expand grows the total size, so 40 adds 20 units on each side.
            bounds.Expand(40f);
            if (bounds.Contains(pos)) return true;
            // Positions may also be given in elevator-local space.
            if (sor.elevatorTransform != null && bounds.Contains(sor.elevatorTransform.TransformPoint(pos))) return true;
            return false;
        }

        /// <summary>True when the world position lies inside the ship's inner room.</summary>
        public static bool InsideShipInnerRoom(Vector3 worldPos)
        {
            var sor = StartOfRound.Instance;
            if (sor == null || sor.shipInnerRoomBounds == null) return false;
            var bounds = sor.shipInnerRoomBounds.bounds;
            // Expanding by 1 pads each side by half a unit.
            bounds.Expand(1f);
            return bounds.Contains(worldPos);
        }

        public static bool IsCompanyMoon()
        {
            var sor = StartOfRound.Instance;
            if (sor == null || sor.currentLevel == null) return false;
            var lvl = sor.currentLevel;
            // Any one of the level ID, scene name or planet name tests is enough.
            if (lvl.levelID == 3) return true;
            if (!string.IsNullOrEmpty(lvl.sceneName) &&
                lvl.sceneName.IndexOf("Company", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return !string.IsNullOrEmpty(lvl.PlanetName) &&
                   lvl.PlanetName.IndexOf("Gordion", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Convert a hostile grab into a harmless no-op: clear the reference.</summary>
        public static bool RejectGrab(ref NetworkObjectReference grabbedObject)
        {
            // default is an empty reference, which resolves to no object.
            grabbedObject = default;
            return true; // let vanilla run and see a null/unresolvable reference
        }

        private const int MaxCreditIncreaseBeforeBan = 1000;

        /// <summary>
        /// Credit amounts in vanilla RPCs are client-supplied. Ban absurd values and
        /// drop any increase over the host's current credits.
        /// </summary>
        public static bool CreditsValid(ulong sender, int newCredits, string rpcName)
        {
            // Without a Terminal in the scene there is no amount to compare against, so the RPC is
            // allowed.
            var t = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (t == null) return true;
            int current = t.groupCredits;

            // With the host at 500 credits: -1 or 1501 is punished, 1200 is dropped without
            // punishment, and 500 or less passes.
            if (newCredits < 0 || newCredits > current + MaxCreditIncreaseBeforeBan)
            {
                Security.Punish(sender, $"{rpcName} with invalid credits {newCredits} (host has {current})");
                return false;
            }
            if (newCredits > current)
            {
                Plugin.Log.LogWarning($"AntiHacker: dropped {rpcName} from client {sender}: credits {newCredits} > host {current}");
                return false;
            }
            return true;
        }
    }
}
