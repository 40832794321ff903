// Working replacement for LiteEntitySystem's NetPlayer, written from its callers.
using System.Collections.Generic;
using LiteEntitySystem.Transport;

namespace LiteEntitySystem
{
    public class NetPlayer
    {
        public readonly byte Id;
        public readonly AbstractNetPeer Peer;
        public ushort StateATick { get; internal set; }

        internal readonly Dictionary<ushort, byte[]> LastSent = new();
        internal readonly Dictionary<ushort, SyncGroup> DisabledGroups = new();

        internal NetPlayer(AbstractNetPeer peer, byte id)
        {
            Peer = peer;
            Id = id;
            peer.AssignedPlayer = this;
        }
    }
}
