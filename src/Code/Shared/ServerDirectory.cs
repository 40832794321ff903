/*
 * Static table of the game worlds. Each world gets one entry, addressed on a host and base port
 * taken from environment variables and defaulting to localhost and 9050, with the port offset by
 * the world id. The table also holds the portal links between worlds and gives each world a slot
 * in world space, spaced 2000 apart along x.
 */
using System;
using UnityEngine;

namespace Code.Shared
{
    public static class ServerDirectory
    {
        public struct Entry
        {
            public byte Id;
            public GameType Game;
            public string Address;
            public ushort Port;
            public bool IsLocalHumanBotPawn;
        }

        public struct PortalDef
        {
            public byte ServerA;
            public byte ServerB;
        }

        private const float SlotSpacing = 2000f;

        private static readonly string Host = Environment.GetEnvironmentVariable("WW_SERVER_HOST") ?? "localhost";
        /// <summary>
        /// A missing or unparsable value falls back to 9050, so the ports become 9050, 9051 and
        /// 9052.
        /// </summary>
        private static readonly ushort BasePort = ushort.TryParse(Environment.GetEnvironmentVariable("WW_BASE_PORT"), out ushort port) ? port : (ushort)9050;

        /// <summary>
        /// Each entry's array index equals its Id, which Get relies on. The entries are mutable
        /// structs, and ServerRegistryClient rewrites them in place.
        /// </summary>
        public static readonly Entry[] Servers =
        {
            NewEntry(0, GameType.Koth),
            NewEntry(1, GameType.Halls),
            NewEntry(2, GameType.Climber),
        };

        private static readonly PortalDef[] Portals =
        {
            new PortalDef { ServerA = 0, ServerB = 1 },
            new PortalDef { ServerA = 1, ServerB = 2 },
            new PortalDef { ServerA = 2, ServerB = 0 },
        };

        private static Entry NewEntry(byte id, GameType game)
            => new Entry { Id = id, Game = game, Address = Host, Port = (ushort)(BasePort + id) };

        public static Entry Get(byte id) => Servers[id];

        /// <summary>
        /// A game with no entry finds default(Entry), which gives Id 0.
        /// </summary>
        public static byte IdOf(GameType game) => Array.Find(Servers, e => e.Game == game).Id;

        /// <summary>
        /// Example: id 2 gives (4000, 0, 0).
        /// </summary>
        public static Vector3 SlotOf(byte id) => new Vector3(id * SlotSpacing, 0f, 0f);

        public static PortalDef GetPortal(byte portalId) => Portals[portalId];
    }
}
