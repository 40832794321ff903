namespace Code.Shared
{
    /// <summary>
    /// Server-side compositional recipe applied when a body is spawned (initial spawn
    /// and on respawn).
    /// </summary>
    public enum InventoryPresetType : byte
    {
        /// <summary>
        /// None is zero, so an unset preset field reads as None.
        /// </summary>
        None                = 0,
        KothPlayerDefault   = 1,   // generic koth player: hotbar weapons + armor stub (debug fallback)
        KothChest           = 2,   // chest loot cache
        ClimberBody         = 3,
        ModularCentipedeBody = 4,  // dynamic-length chain
    }
}
