using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared.Climber
{
    /// <summary>
    /// The shared layout of the body: one head atop a chain of torsos, each
    /// torso with four limb sockets.
    ///
    /// Layout (slots into ClimberInventory, dense):
    ///   0                 - the one HEAD
    ///   1 ..  6           - TORSO i
    ///   7 .. 30           - SOCKET: torso, then left shoulder, right shoulder,
    ///                       left hip, right hip
    ///
    /// Pure static data and functions: the inventory, the movement, the rig and
    /// the loadout all read the layout from here, so none of them can disagree.
    /// </summary>
    public static class ModularCentipedeBody
    {
        public const int Head = 0;
        public const int TorsoStart = 1;
        public const int MaxTorsos = 6;
        public const int SocketStart = 7;
        public const int SocketsPerTorso = 4;
        /// <summary>
        /// 31 slots: one head, six torsos (slots 1 to 6), then 6 torsos × 4 sockets = 24 socket
        /// slots (7 to 30). Changing any of the constants above changes this count.
        /// </summary>
        public const int SlotCount = 31;

        /// <summary>
        /// 14 limbs: two shoulder sockets on each of six torsos is 12 arms, plus the two hips that
        /// only the last torso carries.
        /// </summary>
        public const int MaxLimbs = 14;

        /// <summary>Distance between neighbouring torsos along the chain.</summary>
        public const float TorsoSpacing = 0.8f;

        /// <summary>The lowest hover, whatever the limbs' reach.</summary>
        public const float MinHover = 0.45f;

        /// <summary>Hover as a fraction of the mean limb reach.</summary>
        public const float HoverReachFraction = 0.5f;

        /// <summary>Scale applied to every limb definition's segment lengths.</summary>
        public const float LimbScale = 1.66f;

        public static int TorsoSlot(int torso) => TorsoStart + torso;

        /// <summary>
        /// Torso 2, socket 3 (right hip) gives 7 + 8 + 3 = 18.
        /// </summary>
        public static int SocketSlot(int torso, int socket) => SocketStart + torso * SocketsPerTorso + socket;

        /// <summary>
        /// This and SocketIndex invert SocketSlot (slot 18 gives torso 2, socket 3). Both are
        /// meaningful only for slots at or above SocketStart.
        /// </summary>
        public static int SocketTorso(int slot) => (slot - SocketStart) / SocketsPerTorso;

        public static int SocketIndex(int slot) => (slot - SocketStart) % SocketsPerTorso;

        public static bool IsHip(int socket) => socket >= 2;

        /// <summary>-1 left, +1 right.</summary>
        public static float SocketSide(int socket) => (socket & 1) == 0 ? -1f : 1f;

        /// <summary>The part slot a socket's limb is traced to.</summary>
        public static int SocketBodySlot(int socket) => 2 + socket;

        /// <summary>A socket's offset is the limb's own joint offset from the
        /// torso, read from the part registry.</summary>
        public static Vector3 SocketOffset(int socket) =>
            ClimberPartRegistry.JointOffsetFromTorso(SocketBodySlot(socket));

        /// <summary>Each socket accepts its own side's arm or its own side's
        /// leg.</summary>
        public static ItemCategory SocketCategories(int socket) =>
            SocketSide(socket) < 0f
                ? ItemCategory.ClimberLeftArm | ItemCategory.ClimberLeftLeg
                : ItemCategory.ClimberRightArm | ItemCategory.ClimberRightLeg;

        /// <summary>
        /// A socket is live only on an existing torso. Hips are live only on the last torso, so the
        /// hip legs always sit at the tail of the chain.
        /// </summary>
        public static bool SocketActive(int torso, int socket, int torsos) =>
            torso < torsos && (!IsHip(socket) || torso == torsos - 1);

        /// <summary>Limb index on the wire / in the IK: left arm of torso i is
        /// 2i, right arm 2i+1, left leg 12+0, right leg 12+1.</summary>
        public static int EffectorIndex(int torso, int socket)
        {
            if (!IsHip(socket))
                return 2 * torso + socket;
            // Hips map to 12 and 13 whatever the torso. No two torsos collide here because
            // SocketActive allows hips on one torso only.
            return 12 + (socket - 2);
        }

        /// <summary>
        /// With three torsos, 4 + 2 × 2 = 8 live sockets: six shoulders and two hips.
        /// </summary>
        public static int ActiveSockets(int torsos) => SocketsPerTorso + 2 * (torsos - 1);

        /// <summary>The IK hovers above the ground in proportion to how far the
        /// limbs reach, but never below MinHover.</summary>
        public static float Hover(float meanReach) =>
            Mathf.Max(MinHover, HoverReachFraction * meanReach);

        public static Quaternion TorsoRotation(Vector3 up, Vector3 forward) =>
            Quaternion.LookRotation(-up, forward);

        /// <summary>A part's registry definition with its segment lengths
        /// scaled by LimbScale.</summary>
        public static ClimberPartDefinition LimbDefinition(ItemType part)
        {
            var definition = ClimberPartRegistry.Get(part);
            // A 0.5 segment becomes 0.83.
            definition.UpperLength *= LimbScale;
            definition.LowerLength *= LimbScale;
            return definition;
        }
    }

    public static class ModularCentipedeLoadout
    {
        static readonly ItemType[] Heads = { ItemType.ClimberKnightHead, ItemType.ClimberSkeletonHead, ItemType.ClimberAbominationHead, ItemType.ClimberXBotHead };
        static readonly ItemType[] Torsos = { ItemType.ClimberKnightTorso, ItemType.ClimberSkeletonTorso, ItemType.ClimberAbominationTorso, ItemType.ClimberXBotTorso };
        static readonly ItemType[] LeftArms = { ItemType.ClimberKnightLeftArm, ItemType.ClimberSkeletonLeftArm, ItemType.ClimberAbominationLeftArm, ItemType.ClimberXBotLeftArm };
        static readonly ItemType[] RightArms = { ItemType.ClimberKnightRightArm, ItemType.ClimberSkeletonRightArm, ItemType.ClimberAbominationRightArm, ItemType.ClimberXBotRightArm };
        static readonly ItemType[] LeftLegs = { ItemType.ClimberKnightLeftLeg, ItemType.ClimberSkeletonLeftLeg, ItemType.ClimberAbominationLeftLeg, ItemType.ClimberXBotLeftLeg };
        static readonly ItemType[] RightLegs = { ItemType.ClimberKnightRightLeg, ItemType.ClimberSkeletonRightLeg, ItemType.ClimberAbominationRightLeg, ItemType.ClimberXBotRightLeg };

        // Every part is a uniform draw; a socket picks arm or leg at even odds,
        // from its own side.
        public static ItemType PartFor(int slot, int torsos)
        {
            if (slot == ModularCentipedeBody.Head)
                return Pick(Heads);
            if (slot < ModularCentipedeBody.SocketStart)
            {
                // Torso slots past the requested count stay empty, and so do their sockets below.
                if (slot - ModularCentipedeBody.TorsoStart >= torsos)
                    return ItemType.Empty;
                return Pick(Torsos);
            }

            var torso = ModularCentipedeBody.SocketTorso(slot);
            var socket = ModularCentipedeBody.SocketIndex(slot);
            if (!ModularCentipedeBody.SocketActive(torso, socket, torsos))
                return ItemType.Empty;

            var left = ModularCentipedeBody.SocketSide(socket) < 0f;
            var arm = Random.value < 0.5f;
            return Pick(left
                ? (arm ? LeftArms : LeftLegs)
                : (arm ? RightArms : RightLegs));
        }

        public static void Fill(InventoryEntity inventory, int torsos)
        {
            // Every slot is written, so inactive slots are cleared to default rather than keeping
            // a previous loadout.
            for (var slot = 0; slot < ModularCentipedeBody.SlotCount; slot++)
            {
                var part = PartFor(slot, torsos);
                inventory.SetSlot(slot, part == ItemType.Empty
                    ? default
                    : new ItemStack(part, 1));
            }
        }

        /// <summary>
        /// The integer Range excludes its upper bound, so every option can be drawn and none out of
        /// range.
        /// </summary>
        static ItemType Pick(ItemType[] options) => options[Random.Range(0, options.Length)];
    }
}
