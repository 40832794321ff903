/*
 * Sends one packet to a peer: each helper resets the shared writer, writes a PacketType.Serialized
 * tag byte, appends the processor's serialization of the packet and sends it with the given
 * delivery method. Because of the reset, the writer must not hold data the caller still needs. The
 * second helper does the same for INetSerializable packets, passed by ref.
 */
using LiteNetLib;
using LiteNetLib.Utils;

namespace Code.Shared
{
    public static class NetSend
    {
        public static void Send<T>(NetDataWriter writer, NetPacketProcessor processor, NetPeer peer, T packet, DeliveryMethod delivery) where T : class, new()
        {
            writer.Reset();
            writer.Put((byte)PacketType.Serialized);
            processor.Write(writer, packet);
            peer.Send(writer, delivery);
        }

        public static void SendSerializable<T>(NetDataWriter writer, NetPacketProcessor processor, NetPeer peer, ref T packet, DeliveryMethod delivery) where T : class, INetSerializable, new()
        {
            writer.Reset();
            writer.Put((byte)PacketType.Serialized);
            processor.WriteNetSerializable(writer, ref packet);
            peer.Send(writer, delivery);
        }
    }
}
