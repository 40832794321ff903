/*
 * Client side of one game world. It builds the world's scene subtree at its slot, owns a
 * LiteNetLib connection to that world's server, and creates a fresh entity manager on each connect
 * to receive the server's entity-system packets. The owner calls Update every frame to poll
 * network events, advance the manager and dial a wanted secondary world again after a drop;
 * Destroy stops networking and removes the subtree. Primary and secondary worlds differ: losing
 * the primary returns to the menu, only the primary plays global sounds, and only secondaries
 * reconnect on their own.
 */
using System;
using LiteEntitySystem;
using LiteEntitySystem.Internal;
using LiteEntitySystem.Transport;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Code.Shared
{
    // One game's server: a connection, an entity manager, and the
    // world subtree that entity views instantiate into.
    public class WorldClient : INetEventListener
    {
        /// <summary>
        /// Pause between dial attempts for a secondary world, both after a disconnect and between
        /// repeated failed attempts.
        /// </summary>
        private const float ReconnectDelaySeconds = 3f;

        public readonly ServerDirectory.Entry Entry;
        public readonly Transform Root;

        public GameType Game => Entry.Game;
        public byte ServerId => Entry.Id;
        public bool IsPrimary { get; private set; }
        /// <summary>
        /// True only between the connected and disconnected callbacks; a dial still in progress
        /// reads false.
        /// </summary>
        public bool IsConnected => _server != null;

        // Whether this world is wanted; a wanted secondary world keeps reconnecting.
        public bool ShouldBeConnected { get; private set; }
        public ClientEntityManager Manager { get; private set; }

        // The instantiated world's own light and skybox material.
        public Light Sun { get; private set; }
        public Material SkyboxMaterial { get; private set; }

        private readonly NetManager _netManager;
        private readonly NetDataWriter _writer = new NetDataWriter();
        private readonly NetPacketProcessor _packetProcessor = new NetPacketProcessor();
        private NetPeer _server;
        private JoinMode _joinMode;
        /// <summary>
        /// Counts down in Update only while a secondary world is wanted and unconnected; at zero or
        /// below the next dial starts.
        /// </summary>
        private float _reconnectTimer;

        public WorldClient(ServerDirectory.Entry entry, Transform parent, bool primary)
        {
            Entry = entry;
            IsPrimary = primary;
            ShouldBeConnected = primary;

            // Each world sits at its own slot position under the parent, and the world prefab is
            // instantiated inside it.
            Root = new GameObject($"World_{entry.Game}").transform;
            Root.SetParent(parent);
            Root.position = ServerDirectory.SlotOf(entry.Id);
            AddressableCache.InstantiateAssetSync(AddressableNames.WorldOf(entry.Game), Root);

            WorldStyle.ApplyTo(Root.gameObject, entry.Game);
            // Objects are tagged with this world's rendering layer bit, and the sun found below is
            // masked with the matching per-world mask.
            WorldRenderingLayers.Tag(Root.gameObject, WorldRenderingLayers.WorldBit(ServerId));

            // Inactive children are searched too; the first light found is treated as the sun and
            // switched on.
            Sun = Root.GetComponentInChildren<Light>(true);
            if (Sun != null)
            {
                // Count on one identical global light per world prefab.
                Sun.enabled = true;
                WorldRenderingLayers.MaskLight(Sun, WorldRenderingLayers.SunMask(ServerId));
            }

            // Null when the prefab has no WorldAtmosphere.
            SkyboxMaterial = Root.GetComponentInChildren<WorldAtmosphere>(true)?.Skybox;

            // Global sound packets read from serialized batches are dispatched to OnGlobalSound.
            _packetProcessor.SubscribeReusable<GlobalSoundPacket>(OnGlobalSound);

            // Started without a fixed port as a client that only dials out; incoming connection
            // requests are rejected in OnConnectionRequest.
            _netManager = new NetManager(this) { AutoRecycle = true, EnableStatistics = true, IPv6Enabled = true };
            _netManager.Start();
        }

        public void Connect(JoinMode mode)
        {
            // The mode is stored even when no dial happens, and it goes into the join packet once
            // the peer connects.
            _joinMode = mode;
            ServerDirectory.Entry entry = ServerDirectory.Get(ServerId);
            // With an empty address nothing is dialled, and a wanted secondary world simply tries
            // again after each delay.
            if (string.IsNullOrEmpty(entry.Address)) return; // instance not deployed
            _netManager.Connect(entry.Address, entry.Port, NetworkGeneral.CurrentGameKey);
        }

        public void SetWanted(bool wanted)
        {
            // Calling again with the same value does nothing, so it neither resets the timer nor
            // disconnects again.
            if (wanted == ShouldBeConnected) return;
            ShouldBeConnected = wanted;

            if (wanted) _reconnectTimer = 0f; // re-dial on the next poll, not after the delay
            else _server?.Disconnect();
        }

        public void Update()
        {
            // Polling first runs the connect, disconnect and receive callbacks on this thread
            // before the manager updates.
            _netManager.PollEvents();
            Manager?.Update();

            // Reconnecting always uses spectate mode, whatever mode the first join used; the timer
            // is reset before dialling so attempts stay ReconnectDelaySeconds apart.
            if (!IsPrimary && ShouldBeConnected && _server == null)
            {
                // Secondary instance dropped its connection; keep retrying so this world stays visible.
                _reconnectTimer -= Time.deltaTime;
                if (_reconnectTimer <= 0f)
                {
                    _reconnectTimer = ReconnectDelaySeconds;
                    Connect(JoinMode.Spectate);
                }
            }
        }

        public void Destroy()
        {
            // Order matters: networking stops, then the manager is reset and dropped, then the
            // world subtree is destroyed.
            _netManager.Stop();
            Manager?.Reset();
            Manager = null;
            Object.Destroy(Root.gameObject);
        }

        public void SendVoice(byte[] data, int length)
        {
            // Voice is dropped while unconnected, and frames go out Sequenced, so late frames are
            // discarded rather than resent.
            if (_server == null) return;
            _writer.Reset();
            _writer.Put((byte)PacketType.Voice);
            _writer.Put(data, 0, length);
            _server.Send(_writer, DeliveryMethod.Sequenced);
        }

        // Relays the local input to a linked pawn in this world.
        public void SendInputRelay(PlayerInputPacket input)
        {
            if (_server == null) return;
            var packet = new PawnInputRelayPacket { Input = input };
            // Input relays go ReliableOrdered so none are lost or reordered.
            NetSend.SendSerializable(_writer, _packetProcessor, _server, ref packet, DeliveryMethod.ReliableOrdered);
        }

        public void SetPrimary(bool primary)
        {
            // Only flips the flag; that decides how a later disconnect is handled, whether Update
            // reconnects and whether global sounds play.
            IsPrimary = primary;
        }

        private void SendPacket<T>(T packet, DeliveryMethod deliveryMethod) where T : class, new()
        {
            if (_server == null) return;
            NetSend.Send(_writer, _packetProcessor, _server, packet, deliveryMethod);
        }

        // INetEventListener

        void INetEventListener.OnPeerConnected(NetPeer peer)
        {
            Debug.Log($"[C] Connected to {Entry.Game} server: {peer}");
            _server = peer;
            // The entity types map is built for this world's root and server id, and its
            // class-data hash goes in the join packet with the join mode and session id.
            EntityTypesMap<GameEntities> typesMap = NetworkGeneral.GetBaseEntityTypesMap(Root, Entry.Id);
            SendPacket(new JoinPacket
            {
                GameHash = typesMap.EvaluateEntityClassDataHash(),
                Mode = (byte)_joinMode,
                SessionId = ClientLogic.SessionId,
            }, DeliveryMethod.ReliableOrdered);
            // A new manager is created on every connection, after the join packet has been sent.
            Manager = new ClientEntityManager(typesMap, new LiteNetLibNetPeer(peer, true), 0, MaxHistorySize.Size32);
        }

        void INetEventListener.OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo)
        {
            // The peer and manager are cleared before branching, so IsConnected and the reconnect
            // check in Update both see the drop.
            _server = null;
            Manager?.Reset();
            Manager = null;
            Debug.Log($"[C] Disconnected from {Entry.Game} server: {disconnectInfo.Reason}");
            if (IsPrimary)
            {
                // Losing the primary world leaves the session.
                SceneChangingManager.SwitchToMenuScene();
            }
            else
            {
                // Retry after a delay rather than dropping the view.
                _reconnectTimer = ReconnectDelaySeconds;
            }
        }

        // Every packet comes from this world's own server, so it goes straight into this
        // instance's manager.
        void INetEventListener.OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod deliveryMethod)
        {
            // The type byte is only peeked: entity-system packets go to the manager with it still
            // in place, while the other types consume it before reading their payload.
            byte packetType = reader.PeekByte();
            switch ((PacketType)packetType)
            {
                case PacketType.EntitySystem:
                    Manager?.Deserialize(reader.GetRemainingBytesSpan());
                    break;
                case PacketType.Serialized:
                    reader.GetByte();
                    _packetProcessor.ReadAllPackets(reader);
                    break;
                case PacketType.Voice:
                    reader.GetByte();
                    // Voice frames carry a cookie byte after the type and are passed on only when
                    // both a voice manager and an entity manager exist; otherwise they are
                    // discarded.
                    byte encoderCookie = reader.GetByte();
                    if (VoiceManager.Instance != null && Manager != null)
                        VoiceManager.Instance.OnVoiceFrame(ServerId, Game, encoderCookie,
                            reader.GetRemainingBytesSpan(), Manager);
                    break;
                default:
                    Debug.LogError($"[C] Invalid packet type received with value {packetType}!");
                    break;
            }
        }

        void INetEventListener.OnNetworkReceiveUnconnected(System.Net.IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType)
        {
        }

        void INetEventListener.OnNetworkLatencyUpdate(NetPeer peer, int latency)
        {
        }

        void INetEventListener.OnConnectionRequest(ConnectionRequest request)
        {
            // This peer never accepts incoming connections.
            request.Reject(); // client only
        }

        void INetEventListener.OnNetworkError(System.Net.IPEndPoint endPoint, System.Net.Sockets.SocketError socketError)
        {
            Debug.Log($"[C] NetworkError ({Entry.Game}): {socketError}");
        }

        private void OnGlobalSound(GlobalSoundPacket packet)
        {
            // Secondary worlds ignore global sounds, so only the primary world's global sounds are
            // played.
            if (!IsPrimary) return;
            // Played at the camera, or at the origin when there is none.
            Camera camera = PersistentCameraController.Camera;
            Vector3 atCamera = camera != null ? camera.transform.position : Vector3.zero;
            AudioEventManager.PlaySoundEffect((SoundEffect)packet.SoundEffect, atCamera, 1f, null, Game);
        }
    }
}
