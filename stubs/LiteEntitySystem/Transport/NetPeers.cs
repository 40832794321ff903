// Working replacement for LiteEntitySystem's AbstractNetPeer and LiteNetLibNetPeer, written from their callers.
using System;
using LiteNetLib;

namespace LiteEntitySystem.Transport
{
    public abstract class AbstractNetPeer
    {
        internal NetPlayer AssignedPlayer;

        public abstract void TriggerSend();
        public abstract void SendReliableOrdered(ReadOnlySpan<byte> data);
        public abstract void SendUnreliable(ReadOnlySpan<byte> data);
    }

    public class LiteNetLibNetPeer : AbstractNetPeer
    {
        public readonly NetPeer NetPeer;

        public LiteNetLibNetPeer(NetPeer netPeer, bool assignToTag)
        {
            NetPeer = netPeer;
            if (assignToTag)
                netPeer.Tag = this;
        }

        public override void TriggerSend() => NetPeer.NetManager.TriggerUpdate();
        public override void SendReliableOrdered(ReadOnlySpan<byte> data) => NetPeer.Send(data, DeliveryMethod.ReliableOrdered);
        public override void SendUnreliable(ReadOnlySpan<byte> data) => NetPeer.Send(data, DeliveryMethod.Unreliable);
        public override string ToString() => NetPeer.ToString();
    }
}
