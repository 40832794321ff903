/*
 * Maps each climber part item to its body slot, its visual asset and, for arms and legs, the held
 * item its body holds, all through the Parts table, while PartsByModel gives the reverse lookup
 * from a model and slot to its part item. Slots run 0 to 5 as head, torso, left arm, right arm,
 * left leg, right leg. Geometry is per slot, not per model: Get takes segment lengths from
 * SlotDefinition and adds the item's visual. The torso height and joint offset helpers combine so
 * that JointLocalOffset puts a shoulder or hip relative to the body root.
 */
using System.Linq;
using UnityEngine;

namespace Code.Shared.Climber
{
    /// <summary>
    /// Head and torso slots get the default value, so both lengths are zero and Reach is zero for
    /// them.
    /// </summary>
    public struct ClimberPartDefinition
    {
        //the part's own segment geometry: from the joint it spawns at to its mid joint, and from there to the hand/foot
        public float UpperLength, LowerLength;

        /// <summary>
        /// Only Get fills this in; a value from SlotDefinition alone leaves it at its default.
        /// </summary>
        public AddressableName Visual;
        /// <summary>
        /// For an arm slot this is 0.307 + 0.398 = 0.705, and for a leg slot 0.485 + 0.657 = 1.142.
        /// </summary>
        public float Reach => UpperLength + LowerLength;
    }

    //Bodies' parts: which part item fills each slot of a climber model, and the model-space geometry that makes it fit together.
    public static class ClimberPartRegistry
    {
        /// <summary>
        /// These two arm lengths are what SlotDefinition returns for slots 2 and 3, whatever the
        /// model.
        /// </summary>
        public const float ArmUpperLength = 0.307f;
        public const float ArmLowerLength = 0.398f;
        public const float ArmPalmLength = 0.131f;
        public const float ArmForearmLength = 0.267f;
        /// <summary>
        /// These two leg lengths are what SlotDefinition returns for slots 4 and 5, whatever the
        /// model.
        /// </summary>
        public const float LegUpperLength = 0.485f;
        public const float LegLowerLength = 0.657f;

        public const float TorsoHalfHeight = 0.36f;

        public const float HeadPivotY = 0.459f;
        public const float EyeY = 0.54f;

        public const float TorsoRadius = 0.23f;
        /// <summary>
        /// Standing and Floor are the two ends of the lerp in TorsoCenterY for a body with legs; a
        /// heightFraction of 0.5 gives 0.56 + 0.5 × (1.34 − 0.56) = 0.95.
        /// </summary>
        public const float TorsoCenterStanding = 1.34f;
        public const float TorsoCenterFloor = 0.56f;
        /// <summary>
        /// Used only when the body has no legs and is not prone.
        /// </summary>
        public const float TorsoCenterNoLegs = 0.36f;

        //upright torso center = lerp(TorsoCenterFloor, TorsoCenterStanding, heightFraction)
        public const float TorsoCenterProne = 0.23f;
        public const float TorsoCenterHandWalk = 0.48f;

        public const float TorsoMass = 3f;
        public const float HeadMass = 1f;
        public const float ArmMass = 1f;
        public const float LegMass = 1.5f;

        //slot indexing mirrors the body model's own ItemType block and ModelSpec.GroupNames: Head, Torso, LeftArm, RightArm, LeftLeg, RightLeg
        private static readonly ItemType[,] PartsByModel = new[,]
        {
            { ItemType.Empty,                     ItemType.Empty,                       ItemType.Empty,                     ItemType.Empty,                      ItemType.Empty,                     ItemType.Empty },
            { ItemType.ClimberKnightHead,         ItemType.ClimberKnightTorso,          ItemType.ClimberKnightLeftArm,      ItemType.ClimberKnightRightArm,      ItemType.ClimberKnightLeftLeg,      ItemType.ClimberKnightRightLeg },
            { ItemType.ClimberSkeletonHead,       ItemType.ClimberSkeletonTorso,        ItemType.ClimberSkeletonLeftArm,    ItemType.ClimberSkeletonRightArm,    ItemType.ClimberSkeletonLeftLeg,    ItemType.ClimberSkeletonRightLeg },
            { ItemType.ClimberAbominationHead,    ItemType.ClimberAbominationTorso,     ItemType.ClimberAbominationLeftArm, ItemType.ClimberAbominationRightArm, ItemType.ClimberAbominationLeftLeg, ItemType.ClimberAbominationRightLeg },
            { ItemType.ClimberXBotHead,           ItemType.ClimberXBotTorso,            ItemType.ClimberXBotLeftArm,        ItemType.ClimberXBotRightArm,        ItemType.ClimberXBotLeftLeg,        ItemType.ClimberXBotRightLeg },
        };

        //each side's arm/leg bodies sit at the shoulders/hips SYMMETRIC (+x and -x mirror)
        private static readonly Vector3 ShoulderOffset = new(0.226f, 0.2625f, 0f);
        /// <summary>
        /// JointOffsetFromTorso mirrors this offset and ShoulderOffset in x by slot, so the hips
        /// sit 0.2625 below the torso pivot and the shoulders 0.2625 above it.
        /// </summary>
        private static readonly Vector3 HipOffset = new(0.094f, -0.2625f, 0f);

        /// <summary>
        /// Every lookup by part item goes through this table. Grip is null for head and torso
        /// entries, and that is what keeps them out of LimbParts.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ItemType,
            (int Slot, AddressableName Visual, HeldItemType? Grip)> Parts = new()
        {
            [ItemType.ClimberKnightHead]         = (0, AddressableName.Climber__Parts__Knight__Head_Visual, null),
            [ItemType.ClimberKnightTorso]        = (1, AddressableName.Climber__Parts__Knight__Torso_Visual, null),
            [ItemType.ClimberKnightLeftArm]      = (2, AddressableName.Climber__Parts__Knight__LeftArm_Visual,  HeldItemType.ClimberKnightLeftArm),
            [ItemType.ClimberKnightRightArm]     = (3, AddressableName.Climber__Parts__Knight__RightArm_Visual, HeldItemType.ClimberKnightRightArm),
            [ItemType.ClimberKnightLeftLeg]      = (4, AddressableName.Climber__Parts__Knight__LeftLeg_Visual,  HeldItemType.ClimberKnightLeftLeg),
            [ItemType.ClimberKnightRightLeg]     = (5, AddressableName.Climber__Parts__Knight__RightLeg_Visual, HeldItemType.ClimberKnightRightLeg),
            [ItemType.ClimberSkeletonHead]       = (0, AddressableName.Climber__Parts__Skeleton__Head_Visual, null),
            [ItemType.ClimberSkeletonTorso]      = (1, AddressableName.Climber__Parts__Skeleton__Torso_Visual, null),
            [ItemType.ClimberSkeletonLeftArm]    = (2, AddressableName.Climber__Parts__Skeleton__LeftArm_Visual,  HeldItemType.ClimberSkeletonLeftArm),
            [ItemType.ClimberSkeletonRightArm]   = (3, AddressableName.Climber__Parts__Skeleton__RightArm_Visual, HeldItemType.ClimberSkeletonRightArm),
            [ItemType.ClimberSkeletonLeftLeg]    = (4, AddressableName.Climber__Parts__Skeleton__LeftLeg_Visual,  HeldItemType.ClimberSkeletonLeftLeg),
            [ItemType.ClimberSkeletonRightLeg]   = (5, AddressableName.Climber__Parts__Skeleton__RightLeg_Visual, HeldItemType.ClimberSkeletonRightLeg),
            [ItemType.ClimberAbominationHead]    = (0, AddressableName.Climber__Parts__Abomination__Head_Visual, null),
            [ItemType.ClimberAbominationTorso]   = (1, AddressableName.Climber__Parts__Abomination__Torso_Visual, null),
            [ItemType.ClimberAbominationLeftArm]   = (2, AddressableName.Climber__Parts__Abomination__LeftArm_Visual,  HeldItemType.ClimberAbominationLeftArm),
            [ItemType.ClimberAbominationRightArm]  = (3, AddressableName.Climber__Parts__Abomination__RightArm_Visual, HeldItemType.ClimberAbominationRightArm),
            [ItemType.ClimberAbominationLeftLeg]   = (4, AddressableName.Climber__Parts__Abomination__LeftLeg_Visual,  HeldItemType.ClimberAbominationLeftLeg),
            [ItemType.ClimberAbominationRightLeg]  = (5, AddressableName.Climber__Parts__Abomination__RightLeg_Visual, HeldItemType.ClimberAbominationRightLeg),
            [ItemType.ClimberXBotHead]           = (0, AddressableName.Climber__Parts__XBot__Head_Visual, null),
            [ItemType.ClimberXBotTorso]          = (1, AddressableName.Climber__Parts__XBot__Torso_Visual, null),
            [ItemType.ClimberXBotLeftArm]        = (2, AddressableName.Climber__Parts__XBot__LeftArm_Visual,  HeldItemType.ClimberXBotLeftArm),
            [ItemType.ClimberXBotRightArm]       = (3, AddressableName.Climber__Parts__XBot__RightArm_Visual, HeldItemType.ClimberXBotRightArm),
            [ItemType.ClimberXBotLeftLeg]        = (4, AddressableName.Climber__Parts__XBot__LeftLeg_Visual,  HeldItemType.ClimberXBotLeftLeg),
            [ItemType.ClimberXBotRightLeg]       = (5, AddressableName.Climber__Parts__XBot__RightLeg_Visual, HeldItemType.ClimberXBotRightLeg),
        };

        /// <summary>
        /// The model's byte value picks the row, and row 0 is all Empty. A slot outside 0 to 5, or
        /// a model value past the last row, makes the array index throw rather than return Empty.
        /// </summary>
        public static ItemType PartFor(ClimberPartModel model, int slot) => PartsByModel[(byte)model, slot];

        /// <summary>
        /// Without legs, prone picks 0.23 and otherwise 0.36, and heightFraction is ignored. With
        /// legs, prone is ignored. Mathf.Lerp clamps heightFraction to 0 to 1, so values outside
        /// that range give the floor or standing height.
        /// </summary>
        public static float TorsoCenterY(bool hasLegs, bool prone, float heightFraction) =>
            !hasLegs ? (prone ? TorsoCenterProne : TorsoCenterNoLegs)
                : Mathf.Lerp(TorsoCenterFloor, TorsoCenterStanding, heightFraction);

        //the joint's offset from the torso's pivot
        public static Vector3 JointOffsetFromTorso(int bodySlot) => bodySlot switch
        {
            2 => new Vector3(-ShoulderOffset.x, ShoulderOffset.y, ShoulderOffset.z),
            3 => new Vector3(+ShoulderOffset.x, ShoulderOffset.y, ShoulderOffset.z),
            4 => new Vector3(-HipOffset.x, HipOffset.y, HipOffset.z),
            5 => new Vector3(+HipOffset.x, HipOffset.y, HipOffset.z),
            _ => Vector3.zero,
        };

        //the joint's offset in the body's local space: the torso's offset plus the torso center's height
        public static Vector3 JointLocalOffset(int bodySlot, bool hasLegs, bool prone, float heightFraction)
            => JointOffsetFromTorso(bodySlot) + Vector3.up * TorsoCenterY(hasLegs, prone, heightFraction);

        /// <summary>
        /// Slot 2 is the left arm and slot 3 the right, matching the sides in JointOffsetFromTorso.
        /// </summary>
        public static bool IsArmSlot(int slot) => slot is 2 or 3;
        public static bool IsLegSlot(int slot) => slot is 4 or 5;

        //per-SLOT segment lengths
        public static ClimberPartDefinition SlotDefinition(int slot)
        {
            // Arms and legs differ only in lengths; both get the same two-segment shape.
            if (IsArmSlot(slot))
                return new ClimberPartDefinition { UpperLength = ArmUpperLength, LowerLength = ArmLowerLength };
            if (IsLegSlot(slot))
                return new ClimberPartDefinition { UpperLength = LegUpperLength, LowerLength = LegLowerLength };
            // Head, torso and any slot out of range all fall through to zero lengths.
            return default;
        }

        //any body part's model-space geometry
        public static ClimberPartDefinition Get(ItemType type)
        {
            // An item missing from Parts, such as ItemType.Empty, yields an all-default definition
            // instead of an error.
            if (!Parts.TryGetValue(type, out var entry)) return default;

            // Lengths come from the slot alone, so a Knight left arm and a Skeleton left arm
            // report the same 0.705 reach.
            ClimberPartDefinition definition = SlotDefinition(entry.Slot);
            // The visual is written after the slot defaults because SlotDefinition never sets it.
            definition.Visual = entry.Visual;
            return definition;
        }

        /// <summary>
        /// Returns null for items missing from Parts; AttachPart in ClimberPartClones checks this
        /// and adds nothing for such items.
        /// </summary>
        public static AddressableName? VisualOf(ItemType type)
            => Parts.TryGetValue(type, out var entry) ? entry.Visual : (AddressableName?)null;

        //the HELD item a part's body is authored to hold
        public static HeldItemType? HeldTypeOf(ItemType type)
            => Parts.TryGetValue(type, out var entry) ? entry.Grip : null;

        //the core visual of the slot a part item fills
        public static AddressableName? CoreOf(ItemType type)
            => Parts.TryGetValue(type, out var entry) ? SlotCore(entry.Slot) : (AddressableName?)null;

        /// <summary>
        /// This selects the 16 arm and leg items, four models times four limbs, since only they
        /// carry a grip. The query is lazy and runs over Parts again each time the property is
        /// read.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<ItemType> LimbParts => Parts
            .Where(part => part.Value.Grip != null)
            .Select(part => part.Key);

        //the core visual each body slot carries
        public static AddressableName SlotCore(int slot) => slot switch
        {
            0 => AddressableName.Climber__Parts__Cores__Head,
            1 => AddressableName.Climber__Parts__Cores__Torso,
            2 => AddressableName.Climber__Parts__Cores__LeftArm,
            3 => AddressableName.Climber__Parts__Cores__RightArm,
            4 => AddressableName.Climber__Parts__Cores__LeftLeg,
            _ => AddressableName.Climber__Parts__Cores__RightLeg,
        };

        //a part item's slot, from the SAME table PartFor's rows are built from
        public static int SlotOf(ItemType type)
            => Parts.TryGetValue(type, out var entry) ? entry.Slot : -1;
    }
}
