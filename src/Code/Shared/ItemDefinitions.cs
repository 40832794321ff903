/*
 * Builds the static item table at startup and interprets item wear. ItemRegistry.Init fills Items
 * once from a fixed list of weapons, a potion and climber body parts, then derives a lookup from
 * held item type to game. ItemDurability reads each definition's MaxDurability to turn a stack's
 * durability into a usability flag, a 0..1 fraction and a color between Broken, Worn and Fresh.
 * InventoryEntity.SlotAccepts uses Usable for body slots.
 */
using System.Collections.Generic;
using Code.Shared.Climber;
using UnityEngine;

namespace Code.Shared
{
    /// maxDurability 0 means durability doesn't apply
    public static class ItemRegistry
    {
        /// <summary>
        /// Keyed by ItemType. MaxOf and SlotAccepts use TryGetValue, while InventoryOps.TryTransfer
        /// and InventoryEntity.TryAddItem index directly and throw on unknown types.
        /// </summary>
        public static readonly Dictionary<ItemType, ItemDefinition> Items = new();
        /// <summary>
        /// Built from Items at the end of Init, and empty until Init has run.
        /// </summary>
        private static readonly Dictionary<HeldItemType, GameType> _gameByHeldItem = new();
        /// MaxDurability of 0 keeps a part eternal
        public const ushort PartDurability = 50;

        /// <summary>
        /// Held types without an entry fall back to GameType.Koth.
        /// </summary>
        public static GameType GameOf(HeldItemType heldType)
            => _gameByHeldItem.TryGetValue(heldType, out GameType game) ? game : GameType.Koth;

        /// <summary>
        /// Unity calls this before the first scene loads. The Count check makes any later call
        /// return at once, so the table is filled only while Items is still empty.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Init()
        {
            if (Items.Count > 0)
                return;
            // Every definition gets GameType.Koth, including the parts from ClimberPart. The
            // potion sets no MaxDurability and a null HeldItemType, so it gets no entry in
            // _gameByHeldItem.
            var items = new HashSet<ItemDefinition>
            {
                new()
                {
                    ItemType = ItemType.KothShotgun,
                    Game = GameType.Koth,
                    Categories = ItemCategory.Weapon,
                    ItemStackImage = AddressableName.Koth__Items__Icons__Shotgun,
                    HeldItemType = HeldItemType.Shotgun,
                    MaxStackSize = 1,
                    MaxDurability = 6,
                    Name = "Shotgun",
                    PhysicsMaterial = PhysicsMaterial.Metal,
                },
                new()
                {
                    ItemType = ItemType.KothTestWand,
                    Game = GameType.Koth,
                    Categories = ItemCategory.Weapon,
                    ItemStackImage = AddressableName.Koth__Items__Icons__Wand,
                    HeldItemType = HeldItemType.TestWand,
                    MaxStackSize = 1,
                    MaxDurability = 50,
                    Name = "Wand",
                    PhysicsMaterial = PhysicsMaterial.Wood,
                },
                new()
                {
                    ItemType = ItemType.KothHealthPotion,
                    Game = GameType.Koth,
                    Categories = ItemCategory.Consumable,
                    ItemStackImage = AddressableName.Koth__Items__Icons__HealthPotion,
                    HeldItemType = null,
                    MaxStackSize = 32,
                    Name = "Health Potion",
                    PhysicsMaterial = PhysicsMaterial.Generic,
                },
                ClimberPart(ItemType.ClimberKnightHead, ItemCategory.ClimberHead, "Knight Head",
                    AddressableName.Climber__Items__Icons__KnightHead, PartDurability),
                ClimberPart(ItemType.ClimberKnightTorso, ItemCategory.ClimberTorso, "Knight Torso",
                    AddressableName.Climber__Items__Icons__KnightTorso, 0),
                ClimberPart(ItemType.ClimberKnightLeftArm, ItemCategory.ClimberLeftArm, "Knight Left Arm",
                    AddressableName.Climber__Items__Icons__KnightLeftArm, PartDurability),
                ClimberPart(ItemType.ClimberKnightRightArm, ItemCategory.ClimberRightArm, "Knight Right Arm",
                    AddressableName.Climber__Items__Icons__KnightRightArm, PartDurability),
                ClimberPart(ItemType.ClimberKnightLeftLeg, ItemCategory.ClimberLeftLeg, "Knight Left Leg",
                    AddressableName.Climber__Items__Icons__KnightLeftLeg, PartDurability),
                ClimberPart(ItemType.ClimberKnightRightLeg, ItemCategory.ClimberRightLeg, "Knight Right Leg",
                    AddressableName.Climber__Items__Icons__KnightRightLeg, PartDurability),
                ClimberPart(ItemType.ClimberSkeletonHead, ItemCategory.ClimberHead, "Skeleton Head",
                    AddressableName.Climber__Items__Icons__SkeletonHead, PartDurability),
                ClimberPart(ItemType.ClimberSkeletonTorso, ItemCategory.ClimberTorso, "Skeleton Torso",
                    AddressableName.Climber__Items__Icons__SkeletonTorso, 0),
                ClimberPart(ItemType.ClimberSkeletonLeftArm, ItemCategory.ClimberLeftArm, "Skeleton Left Arm",
                    AddressableName.Climber__Items__Icons__SkeletonLeftArm, PartDurability),
                ClimberPart(ItemType.ClimberSkeletonRightArm, ItemCategory.ClimberRightArm, "Skeleton Right Arm",
                    AddressableName.Climber__Items__Icons__SkeletonRightArm, PartDurability),
                ClimberPart(ItemType.ClimberSkeletonLeftLeg, ItemCategory.ClimberLeftLeg, "Skeleton Left Leg",
                    AddressableName.Climber__Items__Icons__SkeletonLeftLeg, PartDurability),
                ClimberPart(ItemType.ClimberSkeletonRightLeg, ItemCategory.ClimberRightLeg, "Skeleton Right Leg",
                    AddressableName.Climber__Items__Icons__SkeletonRightLeg, PartDurability),
                ClimberPart(ItemType.ClimberAbominationHead, ItemCategory.ClimberHead, "Abomination Head",
                    AddressableName.Climber__Items__Icons__AbominationHead, PartDurability),
                ClimberPart(ItemType.ClimberAbominationTorso, ItemCategory.ClimberTorso, "Abomination Torso",
                    AddressableName.Climber__Items__Icons__AbominationTorso, 0),
                ClimberPart(ItemType.ClimberAbominationLeftArm, ItemCategory.ClimberLeftArm, "Abomination Left Arm",
                    AddressableName.Climber__Items__Icons__AbominationLeftArm, PartDurability),
                ClimberPart(ItemType.ClimberAbominationRightArm, ItemCategory.ClimberRightArm, "Abomination Right Arm",
                    AddressableName.Climber__Items__Icons__AbominationRightArm, PartDurability),
                ClimberPart(ItemType.ClimberAbominationLeftLeg, ItemCategory.ClimberLeftLeg, "Abomination Left Leg",
                    AddressableName.Climber__Items__Icons__AbominationLeftLeg, PartDurability),
                ClimberPart(ItemType.ClimberAbominationRightLeg, ItemCategory.ClimberRightLeg, "Abomination Right Leg",
                    AddressableName.Climber__Items__Icons__AbominationRightLeg, PartDurability),
                ClimberPart(ItemType.ClimberXBotHead, ItemCategory.ClimberHead, "X-Bot Head",
                    AddressableName.Climber__Items__Icons__XBotHead, PartDurability),
                ClimberPart(ItemType.ClimberXBotTorso, ItemCategory.ClimberTorso, "X-Bot Torso",
                    AddressableName.Climber__Items__Icons__XBotTorso, 0),
                ClimberPart(ItemType.ClimberXBotLeftArm, ItemCategory.ClimberLeftArm, "X-Bot Left Arm",
                    AddressableName.Climber__Items__Icons__XBotLeftArm, PartDurability),
                ClimberPart(ItemType.ClimberXBotRightArm, ItemCategory.ClimberRightArm, "X-Bot Right Arm",
                    AddressableName.Climber__Items__Icons__XBotRightArm, PartDurability),
                ClimberPart(ItemType.ClimberXBotLeftLeg, ItemCategory.ClimberLeftLeg, "X-Bot Left Leg",
                    AddressableName.Climber__Items__Icons__XBotLeftLeg, PartDurability),
                ClimberPart(ItemType.ClimberXBotRightLeg, ItemCategory.ClimberRightLeg, "X-Bot Right Leg",
                    AddressableName.Climber__Items__Icons__XBotRightLeg, PartDurability),
            };
            // Throws on a repeated ItemType, and entries added before the throw stay in Items.
            foreach (ItemDefinition def in items)
                if (!Items.TryAdd(def.ItemType, def))
                    throw new System.Exception($"Tried to add {def.ItemType} twice!");
            // Cleared and rebuilt from Items. When two definitions share a held type, the one
            // enumerated later wins.
            _gameByHeldItem.Clear();
            foreach (ItemDefinition def in Items.Values)
                if (def.HeldItemType.HasValue)
                    _gameByHeldItem[def.HeldItemType.Value] = def.Game;
        }

        /// <summary>
        /// Shared template for body parts: single-item stacks, metal physics and the Koth game.
        /// Held type, dropped core and dropped visual are looked up in ClimberPartRegistry by item
        /// type. Torsos are passed 0 durability and the other parts PartDurability (50).
        /// </summary>
        private static ItemDefinition ClimberPart(
            ItemType type, ItemCategory category, string name,
            AddressableName icon, ushort durability)
            => new()
            {
                ItemType = type,
                Game = GameType.Koth,
                Categories = category,
                ItemStackImage = icon,
                HeldItemType = ClimberPartRegistry.HeldTypeOf(type),
                DroppedCore = ClimberPartRegistry.CoreOf(type),
                DroppedVisual = ClimberPartRegistry.VisualOf(type),
                MaxStackSize = 1,
                MaxDurability = durability,
                Name = name,
                PhysicsMaterial = PhysicsMaterial.Metal,
            };
    }

    /// what wear means, as color and as usability
    public static class ItemDurability
    {
        /// <summary>
        /// Color endpoints for Color(fraction): Broken at 0, Worn at 0.5 and Fresh at 1.
        /// </summary>
        private static readonly Color Fresh = new Color(0.35f, 0.78f, 0.29f);
        private static readonly Color Worn = new Color(0.95f, 0.8f, 0.2f);
        private static readonly Color Broken = new Color(0.85f, 0.2f, 0.15f);

        /// <summary>
        /// Returns 0 for an unregistered type, which the methods below treat as no durability.
        /// </summary>
        public static ushort MaxOf(ItemType type)
            => ItemRegistry.Items.TryGetValue(type, out ItemDefinition definition) ? definition.MaxDurability : (ushort)0;

        public static ushort Max(in ItemStack stack) => MaxOf(stack.itemType);

        public static float Fraction(in ItemStack stack)
        {
            ushort max = Max(stack);
            // Items without durability report 0, and Clamp01 caps durability above max at 1.
            // Example: durability 25 of PartDurability 50 gives 0.5.
            return max > 0 ? Mathf.Clamp01((float)stack.durability / max) : 0f;
        }

        /// <summary>
        /// Wear blocks use only once durability reaches 0, and never for items whose max is 0.
        /// </summary>
        public static bool Usable(in ItemStack stack) => Max(stack) == 0 || stack.durability > 0;

        /// <summary>
        /// Subtracts as int so that wear larger than durability bottoms out at 0 instead of
        /// wrapping the ushort, e.g. 3 minus 5 gives 0. Type and stack size are kept.
        /// </summary>
        public static ItemStack Wear(in ItemStack stack, ushort wear)
            => new ItemStack(stack.itemType, stack.stackSize, (ushort)Mathf.Max(0, stack.durability - wear));

        public static Color Color(float fraction)
        {
            // Two linear halves: 0.25 lands halfway from Broken to Worn, 0.5 gives Worn exactly,
            // and 0.75 lands halfway from Worn to Fresh. Color.Lerp clamps t, so values outside
            // 0..1 stick to the ends.
            if (fraction < 0.5f)
                return UnityEngine.Color.Lerp(Broken, Worn, fraction * 2f);
            return UnityEngine.Color.Lerp(Worn, Fresh, (fraction - 0.5f) * 2f);
        }
    }
}
