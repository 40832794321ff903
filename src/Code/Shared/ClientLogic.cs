/*
 * Client-side component that owns one WorldClient per entry in ServerDirectory.Servers and
 * connects only the starting server in Awake. It tracks which world is primary and applies that
 * world's presentation. Each frame it marks secondary worlds as wanted or unwanted from the
 * camera's distance to the nearest portal leading to them, then updates every world and ticks two
 * static helpers. Connection uses hysteresis: within 120 units a world is wanted; beyond 150 it
 * becomes unwanted only after 6 accumulated seconds; anything in between resets the timer.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
    public class ClientLogic : MonoBehaviour
    {
        public static ClientLogic Instance { get; private set; }
        public static WorldClient Primary { get; private set; }

        static ClientLogic()
        {
            // Set in the static constructor so the logger is in place before any instance uses the
            // entity library.
            LiteEntitySystem.Logger.LoggerImpl = new UnityLogger();
        }

        public static WorldClient GetWorld(byte serverId)
        {
            // The array is indexed by server id, and ids at or beyond its length return null.
            return serverId < Instance._worldsById.Length ? Instance._worldsById[serverId] : null;
        }

        public static IReadOnlyList<WorldClient> Worlds => Instance != null ? Instance._worlds : Array.Empty<WorldClient>();

        /// <summary>
        /// Eight bytes from a cryptographic generator become one 64-bit id; the static readonly
        /// SessionId calls this once per process.
        /// </summary>
        private static ulong NewSessionId()
        {
            byte[] bytes = new byte[8];
            RandomNumberGenerator.Fill(bytes);
            return BitConverter.ToUInt64(bytes, 0);
        }

        public static bool IsPrimary(EntityManager manager)
        {
            return Primary != null && Primary.Manager == manager;
        }

        /// <summary>
        /// Does nothing when there is no instance or no world uses this manager.
        /// </summary>
        public static void PromoteFor(EntityManager manager)
        {
            if (Instance == null)
            {
                return;
            }
            foreach (WorldClient world in Instance._worlds)
            {
                if (world.Manager == manager)
                {
                    Instance.PromoteToPrimary(world);
                    return;
                }
            }
        }
        private readonly List<WorldClient> _worlds = new List<WorldClient>();
        private WorldClient[] _worldsById;
        /// <summary>
        /// Scratch map rebuilt every frame: the destination server id maps to the closest portal
        /// distance.
        /// </summary>
        private readonly Dictionary<byte, float> _nearestPortalByDest = new Dictionary<byte, float>();
        /// <summary>
        /// Per-server count of seconds spent beyond the disconnect radius.
        /// </summary>
        private readonly Dictionary<byte, float> _outOfRangeSeconds = new Dictionary<byte, float>();

        private const float ConnectRadius = 120f;
        private const float DisconnectRadius = 150f;
        private const float DisconnectGraceSeconds = 6f;
        public static readonly ulong SessionId = NewSessionId();

        private void Awake()
        {
            Instance = this;
            new GameObject("PersistentCameraController").AddComponent<PersistentCameraController>();
            gameObject.AddComponent<PortalGhostManager>();
            gameObject.AddComponent<WorldAtmosphereApplier>();
            gameObject.AddComponent<VoiceManager>();
            gameObject.AddComponent<VoiceCapture>();
            NetworkGeneral.RegisterNetworkFieldTypes();
            byte startServerId = SceneChangingManager.StartServerId;
            // Sized by the entry count and indexed by Id, so every Id must be below that count.
            _worldsById = new WorldClient[ServerDirectory.Servers.Length];
            foreach (ServerDirectory.Entry entry in ServerDirectory.Servers)
            {
                bool primary = entry.Id == startServerId;
                WorldClient world = new WorldClient(entry, transform, primary);
                if (primary)
                {
                    world.Connect(JoinMode.Play);
                }
                _worlds.Add(world);
                _worldsById[entry.Id] = world;
                if (primary)
                {
                    Primary = world;
                }
            }
            ApplyRegionPresentation(Primary.ServerId);
        }

        public void PromoteToPrimary(WorldClient world)
        {
            if (world == Primary)
            {
                return;
            }
            // The old primary is demoted before the new one is flagged.
            Primary?.SetPrimary(false);
            world.SetPrimary(true);
            Primary = world;
            ApplyRegionPresentation(world.ServerId);
        }

        private void Update()
        {
            UpdatePortalConnections();
            foreach (WorldClient world in _worlds)
            {
                world.Update();
            }
            PhantomPawn.Tick();
            ProjectileTrailRelay.Tick();
        }

        private void UpdatePortalConnections()
        {
            Camera cam = PersistentCameraController.Camera;
            if (cam == null)
            {
                return;
            }
            Vector3 playerPos = cam.transform.position;
            _nearestPortalByDest.Clear();
            foreach (PortalRenderer portal in PortalRenderer.All)
            {
                if (portal == null)
                {
                    continue;
                }
                float dist = Vector3.Distance(playerPos, portal.transform.position);
                byte dest = portal.Portal.DestServerId;
                // Keeps the minimum per destination; portals to server 3 at 90 and 140 units leave
                // 90.
                if (!_nearestPortalByDest.TryGetValue(dest, out float best) || dist < best)
                {
                    _nearestPortalByDest[dest] = dist;
                }
            }
            bool phantom = PhantomPawn.IsActive;
            foreach (WorldClient world in _worlds)
            {
                if (world.IsPrimary)
                {
                    continue;
                }
                // A world with no portal in the scene gets MaxValue, which always lies beyond the
                // disconnect radius.
                float dist = _nearestPortalByDest.TryGetValue(world.ServerId, out float found) ? found : float.MaxValue;
                if (dist <= ConnectRadius)
                {
                    world.SetWanted(true);
                    _outOfRangeSeconds[world.ServerId] = 0f;
                }
                else if (dist > DisconnectRadius && !phantom)
                {
                    float elapsed = (_outOfRangeSeconds.TryGetValue(world.ServerId, out float got) ? got : 0f) + Time.deltaTime;
                    _outOfRangeSeconds[world.ServerId] = elapsed;
                    if (elapsed >= DisconnectGraceSeconds)
                    {
                        world.SetWanted(false);
                    }
                }
                else
                {
                    _outOfRangeSeconds[world.ServerId] = 0f;
                }
            }
        }
        public const float KothFarClip = 110f;
        private static float? _defaultFarClip;
        public static void ApplyRegionPresentation(byte serverId)
        {
            WorldClient world = GetWorld(serverId);
            if (world == null || Instance == null)
            {
                return;
            }
            LocalWorld.Set(world.Game);
            LocalWorld.StandingServerId = serverId;
            Camera cam = PersistentCameraController.Camera;
            if (cam != null)
            {
                // The camera's first far clip is stored once, statically, and restored for every
                // non-Koth region.
                _defaultFarClip ??= cam.farClipPlane;
                cam.farClipPlane = world.Game == GameType.Koth ? KothFarClip : _defaultFarClip.Value;
            }
        }

        private void OnDestroy()
        {
            foreach (WorldClient world in _worlds)
            {
                world.Destroy();
            }
            // Statics are cleared only if they still belong to this instance.
            if (Instance == this)
            {
                Instance = null;
                Primary = null;
            }
        }
    }
}
