/*
 * Keeps a fixed set of 31 item slots for a modular ragdoll and answers which slots hold parts,
 * which are torsos, and which torso a slot belongs to, using ModularCentipedeBody's slot
 * arithmetic. After construction, only Detach and RemoveTorso change slots, and Detach refuses
 * torso slots, so torsos are cleared only through RemoveTorso. InventorySlotOf maps body slots to
 * inventory slots.
 */
namespace Code.Shared.Climber
{
    public sealed class ModularRagdollBody
    {
        public const int SlotCount = 31;

        public readonly ModularRagdollLayout Layout;
        public readonly int Torsos;

        readonly ItemType[] _parts = new ItemType[SlotCount];

        /// <summary>
        /// The parts array needs at least SlotCount entries or the copy loop throws
        /// IndexOutOfRangeException; extra entries are ignored, and later changes to the caller's
        /// array don't reach this body.
        /// </summary>
        public ModularRagdollBody(ModularRagdollLayout layout, int torsos, ItemType[] parts)
        {
            Layout = layout;
            Torsos = torsos;
            for (int slot = 0; slot < SlotCount; slot++)
                _parts[slot] = parts[slot];
        }

        public ItemType Part(int slot)
        {
            return _parts[slot];
        }

        public bool Attached(int slot)
        {
            return _parts[slot] != 0;
        }

        public static bool IsTorso(int slot)
        {
            return slot >= ModularCentipedeBody.TorsoStart && slot < ModularCentipedeBody.SocketStart;
        }

        public bool IsAppendage(int slot)
        {
            return !IsTorso(slot);
        }

        public bool TorsoAttached(int torso)
        {
            return Attached(ModularCentipedeBody.TorsoSlot(torso));
        }

        public bool AnyTorsoAttached()
        {
            for (int torso = 0; torso < Torsos; torso++)
            {
                if (TorsoAttached(torso))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Slot 0 belongs to torso 0, a torso slot k maps to torso k - 1, and any other slot is
        /// treated as a socket and resolved through SocketTorso.
        /// </summary>
        public int TorsoOf(int slot)
        {
            if (slot == 0)
                return 0;
            if (IsTorso(slot))
                return slot - 1;
            return ModularCentipedeBody.SocketTorso(slot);
        }

        public int InventorySlotOf(int slot)
        {
            // The Centipede layout uses body slots as inventory slots directly.
            if (Layout == ModularRagdollLayout.Centipede)
                return slot;
            if (slot == 0)
                return 0;
            if (slot == ModularCentipedeBody.TorsoSlot(0))
                return 1;
            // Outside the Centipede layout, only slot 0, the first torso and the sockets of torso
            // 0 get inventory slots, and every other slot returns -1.
            if (slot >= ModularCentipedeBody.SocketStart && ModularCentipedeBody.SocketTorso(slot) == 0)
                return ModularCentipedeBody.SocketBodySlot(ModularCentipedeBody.SocketIndex(slot));
            return -1;
        }

        public bool Detach(int slot)
        {
            if (!Attached(slot) || IsTorso(slot))
                return false;
            _parts[slot] = ItemType.Empty;
            return true;
        }

        /// <summary>
        /// A missing torso is not bare, and torso 0 also counts as covered while slot 0 holds a
        /// part.
        /// </summary>
        public bool TorsoBare(int torso)
        {
            if (!TorsoAttached(torso))
                return false;
            if (torso == 0 && Attached(0))
                return false;
            for (int socket = 0; socket < ModularCentipedeBody.SocketsPerTorso; socket++)
            {
                if (Attached(ModularCentipedeBody.SocketSlot(torso, socket)))
                    return false;
            }
            return true;
        }

        public void RemoveTorso(int torso)
        {
            _parts[ModularCentipedeBody.TorsoSlot(torso)] = ItemType.Empty;
        }

        public bool InventorySlotAttached(int inventorySlot)
        {
            for (int slot = 0; slot < SlotCount; slot++)
            {
                if (Attached(slot) && InventorySlotOf(slot) == inventorySlot)
                    return true;
            }
            return false;
        }
    }
}
