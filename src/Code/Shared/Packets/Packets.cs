/*
 * Message types sent between clients and servers for joining, sounds, server greeting and moving
 * an entity with its item state from one server to another under a token. EntityTransferPacket
 * writes its own binary layout, while the other types carry only public properties.
 */
using LiteEntitySystem;
using LiteNetLib.Utils;
using UnityEngine;

namespace Code.Shared
{
    public class JoinPacket
    {
        public ulong GameHash { get; set; }
        public byte Mode { get; set; }
        public ulong SessionId { get; set; }
    }

    public class GlobalSoundPacket { public byte SoundEffect { get; set; } }

    public class ServerHelloPacket
    {
        public byte ServerId { get; set; }
        public ulong GameHash { get; set; }
    }

    public class EntityTransferPacket : INetSerializable
    {
        public ulong Token;
        public byte Kind;
        public ushort EntityKind;
        public ulong SessionId;
        public Vector3 Position, Velocity;
        public Vector2 Look;
        public float YawDelta;
        /// <summary>
        /// Empty by default so Serialize can read Length when the state was never set.
        /// </summary>
        public byte[] State = System.Array.Empty<byte>();
        public int ItemType;
        public ushort StackSize, Durability;
        public float RemainingLife;
        public ItemStack[] Slots = System.Array.Empty<ItemStack>();

        /// <summary>
        /// Wire order is fixed and does not follow field order; the slots are written before
        /// ItemType, and Deserialize must read in exactly this sequence.
        /// </summary>
        public void Serialize(NetDataWriter w)
        {
            w.Put(Token); w.Put(Kind); w.Put(EntityKind); w.Put(SessionId);
            w.Put(Position); w.Put(Velocity); w.Put(Look); w.Put(YawDelta);
            // A ushort length prefix comes first, then the raw bytes.
            w.Put((ushort)State.Length); w.Put(State, 0, State.Length);
            // The slot count is one byte, and each slot takes 8 bytes: an int item type and two
            // ushorts.
            w.Put((byte)Slots.Length);
            foreach (ItemStack s in Slots) { w.Put((int)s.itemType); w.Put(s.stackSize); w.Put(s.durability); }
            w.Put(ItemType); w.Put(StackSize); w.Put(Durability); w.Put(RemainingLife);
        }

        public void Deserialize(NetDataReader r)
        {
            Token = r.GetULong(); Kind = r.GetByte(); EntityKind = r.GetUShort(); SessionId = r.GetULong();
            Position = r.GetVector3(); Velocity = r.GetVector3(); Look = r.GetVector2(); YawDelta = r.GetFloat();
            State = new byte[r.GetUShort()]; r.GetBytes(State, State.Length);
            Slots = new ItemStack[r.GetByte()];
            // Each slot is built from the int item type, then stack size, then durability, the
            // order the Serialize loop writes them.
            for (int i = 0; i < Slots.Length; i++) Slots[i] = new ItemStack((ItemType)r.GetInt(), r.GetUShort(), r.GetUShort());
            ItemType = r.GetInt(); StackSize = r.GetUShort(); Durability = r.GetUShort(); RemainingLife = r.GetFloat();
        }
    }

    public class TransferAckPacket { public ulong Token { get; set; } public bool Accepted { get; set; } }
}
