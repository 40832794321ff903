/*
 * A stack of one item type with a count and durability.
 */
namespace Code.Shared
{
    public struct ItemStack
    {
        public ItemType itemType;
        public ushort stackSize;
        public ushort durability;

        /// <summary>
        /// A stack counts as empty when its type is Empty or its count is 0, whatever its
        /// durability.
        /// </summary>
        public bool IsEmpty => itemType == ItemType.Empty || stackSize == 0;

        public ItemStack(ItemType itemType) : this(itemType, 1) { }

        /// <summary>
        /// Durability defaults to ItemDurability.MaxOf for the type.
        /// </summary>
        public ItemStack(ItemType itemType, ushort stackSize) : this(itemType, stackSize, ItemDurability.MaxOf(itemType)) { }

        public ItemStack(ItemType itemType, ushort stackSize, ushort durability)
        {
            this.itemType = itemType;
            this.stackSize = stackSize;
            this.durability = durability;
        }
    }
}
