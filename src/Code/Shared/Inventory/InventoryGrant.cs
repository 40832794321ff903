using LiteEntitySystem;

namespace Code.Shared
{
    /// <summary>
    /// One inventory the entity can access and how.
    ///   Read      — snapshot mirrors only; reject mutation packets.
    ///   ReadWrite — snapshot mirrors + accept mutation packets (and implicitly carries Read).
    /// </summary>
    public struct InventoryGrant
    {
        public EntitySharedReference inventory;
        public InventoryAccess       access;
    }

    public enum InventoryAccess : byte
    {
        /// <summary>
        /// Zero value, so a grant left default-initialized only permits reading.
        /// </summary>
        Read      = 0,
        ReadWrite = 1,
    }
}
