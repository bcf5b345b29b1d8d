/*
 * Two plain data holders: ClientBatchState keeps three per-client flags, and BatchRules keeps uint
 * settings, an approval switch and a set of host-only uint values.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using Netcode.Transports.Facepunch;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AntiHacker.Patches
{
    internal sealed class ClientBatchState
    {
        public bool Requested;
        public bool Synchronized;
        public bool Accepted;
    }

    internal sealed class BatchRules
    {
        public uint ConnectRequest;
        public uint SceneEvent;
        public uint Proxy;
        /// <summary>
        /// ServerLog starts at uint.MaxValue and Approval starts at true, while the other uint
        /// fields start at zero.
        /// </summary>
        public uint ServerLog = uint.MaxValue;
        public bool Approval = true;
        public ISet<uint> HostOnly = new HashSet<uint>();
    }
}
