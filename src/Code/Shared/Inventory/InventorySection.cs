namespace Code.Shared
{
    /// <summary>
    /// Layout region inside a single inventory. Keeps the chest list, hotbar, and equipped-armor row
    /// separated.
    /// </summary>
    public struct InventorySection
    {
        /// <summary>
        /// Both are bytes, so Start and Count each stay within 0–255.
        /// </summary>
        public byte         Start;
        public byte         Count;
        public SlotRole     Role;
        public ItemCategory AllowedCategories;
        public bool         KeepFilled;
    }
}
