// Stand-in for Jotunn's NetworkManager, CustomRPC and SynchronizationManager (Jotunn can't be had here); packages travel over the stand-in ZNet's connections.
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

        readonly Dictionary<string, CustomRPC> rpcs = new Dictionary<string, CustomRPC>();

        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive) =>
            rpcs[name] = new CustomRPC(name, serverReceive, clientReceive);

        // Stand-in only: ZNet hands each received message here in the game loop.
        internal void Receive(long sender, string name, ZPackage package)
        {
            if (rpcs.TryGetValue(name, out CustomRPC rpc)) rpc.Receive(sender, package);
        }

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

        // Stand-in: the package goes over the connection to the peer with that UID.
        public void SendPackage(long target, ZPackage package)
        {
            ZNetPeer peer = ZNet.instance ? ZNet.instance.m_peers.Find(p => p.m_uid == target) : null;
            peer?.Send(Name, package);
        }

        // Stand-in only: a server runs the server handler, a client the client handler, as a coroutine.
        internal void Receive(long sender, ZPackage package)
        {
            CoroutineHandler handler = ZNet.instance && ZNet.instance.IsServer() ? serverReceive : clientReceive;
            ThreadingHelper.Instance.StartCoroutine(handler(sender, package));
        }
    }
}
