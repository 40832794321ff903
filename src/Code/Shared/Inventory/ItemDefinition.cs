/*
 * Describes one item type as plain data: its id, game, allowed slot categories, optional asset and
 * held-item references, stack and durability limits, name and physics material.
 */
using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Data-driven item metadata. Name is human-readable.
    /// </summary>
    public struct ItemDefinition
    {
        public ItemType     ItemType;
        public GameType     Game;
        /// <summary>
        /// A flags set, so one item can fit several slot categories.
        /// </summary>
        public ItemCategory Categories;
        public AddressableName? ItemStackImage;
        public HeldItemType?    HeldItemType;
        public AddressableName? DroppedCore;
        public AddressableName? DroppedVisual;
        public ushort   MaxStackSize;
        public ushort   MaxDurability;
        public string   Name;
        public PhysicsMaterial PhysicsMaterial;
    }

    public enum PhysicsMaterial : byte
    {
        None,
        Generic, // Generic physics material
        Wood,
        Metal
    }
}
