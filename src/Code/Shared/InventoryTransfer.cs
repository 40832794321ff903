/*
 * Defines the network messages and the rules for moving items between inventories. TransferRequest
 * and DropItemRequest carry entity references and slot indices over the wire, and
 * InventoryAccessRules looks up a player's grant for an inventory. InventoryEntity keeps its slots
 * and preset in SyncGroup1, which InventoryAccessManager switches off for each registered player.
 * InventoryEntity.Transfer hands the stack arithmetic to InventoryOps.TryTransfer. It then applies
 * the preset's slot rules and writes both slots only when every check passes.
 */
using LiteEntitySystem;
using LiteEntitySystem.Extensions;
using LiteNetLib.Utils;
using UnityEngine;
using System.Collections.Generic;
using System;
using Code.Shared.Climber;

namespace Code.Shared
{
    /// moves or splits a stack between two inventories
    public struct TransferRequest : INetSerializable
    {
        public EntitySharedReference srcInventory;
        public EntitySharedReference dstInventory;
        public byte srcSlot;
        public byte dstSlot;
        /// <summary>
        /// Zero, or any value above the source stack size, moves the whole stack (see
        /// InventoryOps.TryTransfer).
        /// </summary>
        public ushort count;

        /// <summary>
        /// Deserialize reads each reference as a ushort Id followed by a byte Version, then the two
        /// slots and the count, so the Put order and widths here must stay in step with it.
        /// </summary>
        public void Serialize(NetDataWriter writer)
        {
            writer.Put(srcInventory.Id);
            writer.Put(srcInventory.Version);
            writer.Put(dstInventory.Id);
            writer.Put(dstInventory.Version);
            writer.Put(srcSlot);
            writer.Put(dstSlot);
            writer.Put(count);
        }

        public void Deserialize(NetDataReader reader)
        {
            srcInventory = new EntitySharedReference(reader.GetUShort(), reader.GetByte());
            dstInventory = new EntitySharedReference(reader.GetUShort(), reader.GetByte());
            srcSlot = reader.GetByte();
            dstSlot = reader.GetByte();
            count = reader.GetUShort();
        }
    }

    public struct DropItemRequest : INetSerializable
    {
        public EntitySharedReference srcInventory;
        public byte srcSlot;

        /// <summary>
        /// Same layout as the source half of TransferRequest (Id, Version, slot), mirrored by
        /// Deserialize below.
        /// </summary>
        public void Serialize(NetDataWriter writer)
        {
            writer.Put(srcInventory.Id);
            writer.Put(srcInventory.Version);
            writer.Put(srcSlot);
        }

        public void Deserialize(NetDataReader reader)
        {
            srcInventory = new EntitySharedReference(reader.GetUShort(), reader.GetByte());
            srcSlot = reader.GetByte();
        }
    }

    public static class InventoryAccessRules
    {
        /// <summary>
        /// Returns the access of the first grant whose inventory matches, and later grants for the
        /// same inventory are ignored. With no match it returns false and access stays at Read, so
        /// access only means something when the result is true.
        /// </summary>
        public static bool TryGetAccess(
            IReadOnlyList<InventoryGrant> grants,
            EntitySharedReference inventory,
            out InventoryAccess access)
        {
            access = InventoryAccess.Read;
            for (int i = 0; i < grants.Count; i++)
            {
                if (grants[i].inventory != inventory)
                    continue;
                access = grants[i].access;
                return true;
            }
            return false;
        }

        public static bool HasAccess(
            IReadOnlyList<InventoryGrant> grants,
            EntitySharedReference inventory,
            InventoryAccess required)
        {
            // Compares the enum's underlying values, so a grant passes when its value is at or
            // above required; an inventory with no grant always fails.
            return TryGetAccess(grants, inventory, out InventoryAccess access)
                && access >= required;
        }
    }

    public class InventoryAccessManager : SingletonEntityLogic
    {
        /// <summary>
        /// Filled only on the server; MakePrivate walks this list.
        /// </summary>
        private readonly List<NetPlayer> _players = new();

        public InventoryAccessManager(EntityParams entityParams)
            : base(entityParams) {}

        public void RegisterPlayer(NetPlayer player)
        {
            // Clients return here, so the list stays empty on them. A repeat registration doesn't
            // add the player twice but still reruns the loop below.
            if (!EntityManager.IsServer || player == null)
                return;
            if (!_players.Contains(player))
                _players.Add(player);

            // Disables SyncGroup1, the group holding _slots and _preset, for this player on every
            // inventory that currently exists.
            foreach (InventoryEntity inventory in EntityManager.GetEntities<InventoryEntity>())
                ServerManager.ToggleSyncGroup(player, inventory, SyncGroup.SyncGroup1, false);
        }

        public void UnregisterPlayer(LiteEntitySystem.Transport.AbstractNetPeer peer)
        {
            // Matches by peer and removes every entry on that connection; unlike the other methods
            // it doesn't check IsServer.
            _players.RemoveAll(p => p.Peer == peer);
        }

        /// <summary>
        /// Only covers players already in _players; players who register later go through
        /// RegisterPlayer's loop over all inventories.
        /// </summary>
        public void MakePrivate(InventoryEntity inventory)
        {
            if (!EntityManager.IsServer)
                return;
            foreach (NetPlayer player in _players)
                ServerManager.ToggleSyncGroup(player, inventory, SyncGroup.SyncGroup1, false);
        }
    }

    /// a serialized inventory of N stacks that can be opened and transfered from
    public class InventoryEntity : EntityLogic
    {
        [SyncVarFlags(SyncFlags.SyncGroup1)]
        private readonly SyncArray<ItemStack> _slots = new(0);

        [SyncVarFlags(SyncFlags.SyncGroup1)]
        private SyncVar<InventoryPresetType> _preset;

        public int SlotCount => _slots.Length;
        public InventoryPresetType Preset => _preset.Value;
        /// raised for every changed slot, on server and on client
        public event Action<int> OnSlotChanged
        {
            add => _slots.OnValueChanged += value;
            remove => _slots.OnValueChanged -= value;
        }

        public InventoryEntity(EntityParams entityParams)
            : base(entityParams) {}

        /// <summary>
        /// The slot count comes entirely from the preset; _slots starts at length 0 and gets its
        /// size only here.
        /// </summary>
        public void Initialize(InventoryPresetType preset)
        {
            _preset.Value = preset;
            _slots.Resize(InventoryPresetRegistry.SlotCountOf(preset));
        }

        public ItemStack GetSlot(int index) => _slots[index];

        /// <summary>
        /// Writes directly, without the range, KeepsFilledAt and SlotAccepts checks that Transfer
        /// applies.
        /// </summary>
        public void SetSlot(int index, ItemStack stack) => _slots[index] = stack;

        /// moves or splits, whatever the target slot allows
        public static void Transfer(InventoryEntity src, int srcSlot, InventoryEntity dst, int dstSlot, ushort count)
        {
            // Each guard returns without changing anything; moving a slot onto itself is a no-op.
            if (src == null || dst == null)
                return;
            if (srcSlot < 0 || srcSlot >= src.SlotCount)
                return;
            if (dstSlot < 0 || dstSlot >= dst.SlotCount)
                return;
            if (src == dst && srcSlot == dstSlot)
                return;
            // TryTransfer only computes the two resulting stacks; nothing is written until the
            // preset checks below pass.
            if (!InventoryOps.TryTransfer(
                    src._slots[srcSlot], dst._slots[dstSlot], count,
                    out ItemStack newSrc, out ItemStack newDst))
                return;
            // A slot flagged by KeepsFilledAt can't be emptied, so moving its whole stack into an
            // empty or same-type slot is refused, while a partial move or a swap can still pass.
            if (newSrc.IsEmpty && InventoryPresetRegistry.KeepsFilledAt(src.Preset, srcSlot))
                return;
            if (newDst.IsEmpty && InventoryPresetRegistry.KeepsFilledAt(dst.Preset, dstSlot))
                return;
            // Both slots are checked because a swap puts the destination's old stack into the
            // source slot, and each stack must suit the slot it lands in.
            if (!SlotAccepts(dst.Preset, dstSlot, newDst))
                return;
            if (!SlotAccepts(src.Preset, srcSlot, newSrc))
                return;
            // Both writes come after every check, so a refused transfer leaves both inventories
            // unchanged. When src and dst are the same entity, both new stacks were already
            // computed from the old values.
            src._slots[srcSlot] = newSrc;
            dst._slots[dstSlot] = newDst;
        }

        /// <summary>
        /// An empty stack always fits. A slot whose allowed set is ItemCategory.None takes
        /// anything; otherwise the item must be registered and share at least one category flag
        /// with the slot.
        /// </summary>
        public static bool SlotAccepts(InventoryPresetType preset, int slot, ItemStack stack)
        {
            if (stack.IsEmpty)
                return true;
            // a worn-out part can't be placed in a body slot
            if (InventoryPresetRegistry.IsBodySlot(preset, slot) && !ItemDurability.Usable(stack))
                return false;
            ItemCategory allowed = InventoryPresetRegistry.AllowedCategoriesAt(preset, slot);
            if (allowed == ItemCategory.None)
                return true;
            return ItemRegistry.Items.TryGetValue(stack.itemType, out ItemDefinition def)
                && (def.Categories & allowed) != 0;
        }

        /// returns what didn't fit
        public ushort TryAddItem(ItemType type, ushort count) => TryAddItem(new ItemStack(type, count));

        /// like the one above, for a particular instance of an item
        public ushort TryAddItem(ItemStack stack)
        {
            // Works in two passes: it first tops up existing stacks of the same type, then fills
            // empty slots the preset accepts. Example with MaxStackSize 32, slots [30 potions,
            // empty] and 5 added: 2 go to slot 0, 3 go to slot 1 if the preset accepts them there,
            // and 0 is returned.
            ItemType type = stack.itemType;
            ushort count = stack.stackSize;
            if (type == ItemType.Empty || count == 0)
                return count;
            // Indexing throws KeyNotFoundException for a type missing from ItemRegistry.Items.
            int maxStack = ItemRegistry.Items[type].MaxStackSize;
            // merge into existing stacks first
            for (int i = 0; i < _slots.Length && count > 0; i++)
            {
                ItemStack s = _slots[i];
                if (s.IsEmpty || s.itemType != type || s.stackSize >= maxStack)
                    continue;
                ushort space = (ushort)Math.Min(count, maxStack - s.stackSize);
                // Merging keeps the existing stack's durability and doesn't call SlotAccepts,
                // since the slot already holds this type.
                _slots[i] = new ItemStack(type, (ushort)(s.stackSize + space), s.durability);
                count -= space;
            }
            for (int i = 0; i < _slots.Length && count > 0; i++)
            {
                if (!_slots[i].IsEmpty)
                    continue;
                ushort space = (ushort)Math.Min(count, maxStack);
                // A new stack takes the incoming durability; a slot that rejects it is skipped and
                // the search moves on.
                var candidate = new ItemStack(type, space, stack.durability);
                if (!SlotAccepts(Preset, i, candidate))
                    continue;
                _slots[i] = candidate;
                count -= space;
            }
            return count;
        }
    }

    /// <summary>
    /// Pure stack arithmetic on values; it never touches inventory slots.
    /// </summary>
    public static class InventoryOps
    {
        /// on success: up to count moved; moving onto a different item swaps
        public static bool TryTransfer(
            ItemStack from, ItemStack to, ushort count,
            out ItemStack newFrom, out ItemStack newTo)
        {
            newFrom = from;
            newTo = to;
            if (from.IsEmpty)
                return false;
            // For example, 10 requested from a stack of 4 moves 4.
            ushort moved = (count == 0 || count > from.stackSize) ? from.stackSize : count;
            if (to.IsEmpty)
            {
                // Into an empty slot, the moved part keeps the source durability.
                newTo = new ItemStack(from.itemType, moved, from.durability);
                newFrom = Reduce(from, moved);
                return true;
            }
            if (to.itemType == from.itemType)
            {
                ItemDefinition def = ItemRegistry.Items[from.itemType];
                // A merge is capped by the space left under MaxStackSize, and a full target
                // refuses. Example: target 30 of 32 with 5 moved gives add 2, the target becomes
                // 32 with its own durability, and the source keeps 3.
                int space = def.MaxStackSize - to.stackSize;
                if (space <= 0)
                    return false;
                ushort add = (ushort)Math.Min(moved, space);
                newTo = new ItemStack(to.itemType, (ushort)(to.stackSize + add), to.durability);
                newFrom = Reduce(from, add);
                return true;
            }
            // With different item types only a whole-stack move is allowed, and it becomes a swap.
            if (moved < from.stackSize)
                return false; // can't split a stack onto another kind
            newFrom = to;
            newTo = from;
            return true;
        }

        /// <summary>
        /// Returns default once the whole stack is removed.
        /// </summary>
        private static ItemStack Reduce(ItemStack stack, ushort removed)
        {
            return removed < stack.stackSize
                ? new ItemStack(stack.itemType, (ushort)(stack.stackSize - removed), stack.durability)
                : default;
        }
    }
}
