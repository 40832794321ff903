using System;
using System.Collections.Generic;
using System.Threading;
using Code.Shared;
using LiteEntitySystem;
using LiteEntitySystem.Transport;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Game.Tests
{
    // One direction of an in-memory connection: what is sent waits here until the fixture hands it over.
    public sealed class LoopbackPeer : AbstractNetPeer
    {
        /// <summary>
        /// Holds a copy of each packet, since the span is only valid during the send call.
        /// </summary>
        public readonly Queue<byte[]> Sent = new Queue<byte[]>();

        /// <summary>
        /// Nothing is buffered here, because every send already lands in Sent.
        /// </summary>
        public override void TriggerSend()
        {
        }

        public override void SendReliableOrdered(ReadOnlySpan<byte> data) => Sent.Enqueue(data.ToArray());
        public override void SendUnreliable(ReadOnlySpan<byte> data) => Sent.Enqueue(data.ToArray());
    }

    // One game world as its server hosts it (stubs/GameServer) and one client joined to it by a loopback peer pair.
    public sealed class TestWorld : IDisposable
    {
        public readonly ServerEntityManager Server;
        public readonly ClientEntityManager Client;
        public readonly NetPlayer Player;
        public readonly Transform ServerRoot;
        public readonly Transform ClientRoot;
        private readonly LoopbackPeer _toServer = new LoopbackPeer();

        /// <summary>
        /// Runs once per process, before any entity manager is built, so the types maps and synced
        /// field types exist.
        /// </summary>
        static TestWorld()
        {
            EngineLoop.RunRuntimeInitializers(typeof(NetworkGeneral).Assembly);
            NetworkGeneral.RegisterNetworkFieldTypes();
        }

        public TestWorld(byte serverId = 0)
        {
            ServerRoot = NewRoot(serverId, "Server", false);
            ClientRoot = NewRoot(serverId, "Client", true);
            Server = new ServerEntityManager(NetworkGeneral.GetBaseEntityTypesMap(ServerRoot, serverId),
                (byte)PacketType.EntitySystem, NetworkGeneral.TicksPerSecond);
            Server.AddSingleton<UnityPhysicsManager>();
            Server.AddSingleton<InventoryAccessManager>();
            Server.AddSingleton<ProjectileLagCompensationBatcher>();
            Server.AddSingleton<SwapPresentation>();
            // This peer's Sent queue is what Tick drains to the client.
            Player = Server.AddPlayer(new LoopbackPeer());
            Server.GetSingleton<InventoryAccessManager>().RegisterPlayer(Player);
            Client = new ClientEntityManager(NetworkGeneral.GetBaseEntityTypesMap(ClientRoot, serverId), _toServer,
                (byte)PacketType.EntitySystem, MaxHistorySize.Size32);
        }

        // One simulation tick of wall time: the engine frame, the server tick, its state to the client, the client's input back.
        public void Tick(int ticks = 1)
        {
            var toClient = (LoopbackPeer)Player.Peer;
            for (int i = 0; i < ticks; i++)
            {
                // One tick plus 1 ms, so the wall-time server always advances a tick. If a tick
                // were 1/30 s, the truncated 33 ms alone could fall short.
                Thread.Sleep((int)(NetworkGeneral.SecondsPerTick * 1000) + 1);
                EngineLoop.Step(NetworkGeneral.SecondsPerTick);
                // The server goes first, so the client reads this tick's state before producing
                // input for it.
                Server.Update();
                while (toClient.Sent.Count > 0)
                    Client.Deserialize(toClient.Sent.Dequeue());
                Client.Update();
                while (_toServer.Sent.Count > 0)
                    Server.Deserialize(toClient, _toServer.Sent.Dequeue());
            }
        }

        // A controller for the joined player, its input fed the way stubs/GameServer relays it.
        public BasePawnController RelayedController(out Queue<PlayerInputPacket> relay)
        {
            BasePawnController controller = Server.AddController<BasePawnController>(Player);
            relay = new Queue<PlayerInputPacket>();
            controller.AttachInputRelay(relay);
            return controller;
        }

        // The server alone (ticks follow wall time) until at least the given ticks ran and the relay is drained.
        public void TickServer(int ticks = 1, Queue<PlayerInputPacket> relay = null)
        {
            ushort start = Server.Tick;
            // The ushort cast survives tick wraparound. A start of 65535 and a current tick of 1
            // gives 2 ticks run.
            while ((ushort)(Server.Tick - start) < ticks || relay?.Count > 0)
            {
                Thread.Sleep(10);
                EngineLoop.Step(0.01f);
                Server.Update();
            }
        }

        public void Dispose()
        {
            // The client lets go of its entities before their world roots are destroyed.
            Client.Reset();
            UnityEngine.Object.DestroyImmediate(ServerRoot.gameObject);
            UnityEngine.Object.DestroyImmediate(ClientRoot.gameObject);
        }

        // The server's world stands in the default physics scene, where the scripts' static Physics queries look (as on a
        // one-world server); the client's in a physics scene of its own.
        private static Transform NewRoot(byte serverId, string side, bool ownPhysics)
        {
            var root = new GameObject($"World_{ServerDirectory.Get(serverId).Game}_{side}");
            if (ownPhysics)
                SceneManager.MoveGameObjectToScene(root, SceneManager.CreateScene(root.name,
                    new CreateSceneParameters(LocalPhysicsMode.Physics3D)));
            // Each world sits at its own slot offset, and entity positions stay relative to it.
            root.transform.position = ServerDirectory.SlotOf(serverId);
            return root.transform;
        }
    }
}
