// Stand-in for Jotunn's NetworkManager, CustomRPC and SynchronizationManager (Jotunn can't be had here); delivery is loopback within this process.
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class NetworkManager
    {
        public static NetworkManager Instance { get; private set; } = new NetworkManager();

        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive) =>
            new CustomRPC(name, serverReceive, clientReceive);

        internal static void Reset() => Instance = new NetworkManager();
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; private set; } = new SynchronizationManager();

        readonly List<(CustomRPC Rpc, Func<ZPackage> Package)> initial = new List<(CustomRPC, Func<ZPackage>)>();

        public void AddInitialSynchronization(CustomRPC rpc, Func<ZPackage> package) => initial.Add((rpc, package));

        // Stand-in only: the server calls this when a client joins, as Jotunn does on the game's peer handshake.
        public void PeerJoined(ZNetPeer peer)
        {
            foreach ((CustomRPC rpc, Func<ZPackage> package) in initial) rpc.SendPackage(peer.m_uid, package());
        }

        internal static void Reset() => Instance = new SynchronizationManager();
    }
}

namespace Jotunn.Entities
{
    public class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

        readonly CoroutineHandler serverReceive, clientReceive;

        internal CustomRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
        {
            Name = name;
            this.serverReceive = serverReceive;
            this.clientReceive = clientReceive;
        }

        public string Name { get; }

        public void SendPackage(List<ZNetPeer> peers, ZPackage package)
        {
            foreach (ZNetPeer peer in peers) SendPackage(peer.m_uid, package);
        }

        // Stand-in: loopback. What the server sends reaches this process's client handler, what a client sends
        // its server handler, as a coroutine started in the next EngineLoop.Tick.
        public void SendPackage(long target, ZPackage package)
        {
            var received = new ZPackage(package.GetArray());
            CoroutineHandler handler = ZNet.instance && ZNet.instance.IsServer() ? clientReceive : serverReceive;
            long sender = ZNet.GetUID();
            EngineLoop.Enqueue(() => ThreadingHelper.Instance.StartCoroutine(handler(sender, received)));
        }
    }
}
