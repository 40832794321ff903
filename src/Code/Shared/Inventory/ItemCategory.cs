using System;

namespace Code.Shared
{
    /// <summary>
    /// Bitset of equipment slot categories an item can be placed in.
    /// Independent of physical layout: one Inventory could in theory share
    /// arm slots between a human pawn (1 per side) and a centipede chain (N per side).
    /// </summary>
    [Flags]
    public enum ItemCategory
    {
        /// <summary>
        /// Flags, so one item can fit several categories, e.g. Weapon | Consumable = 3.
        /// </summary>
        None             = 0,
        Weapon           = 1 << 0,
        Consumable       = 1 << 1,
        Armor            = 1 << 2,
        Accessory        = 1 << 3,
        Helmet           = 1 << 4,
        ClimberHead      = 1 << 5,
        ClimberTorso     = 1 << 6,
        ClimberLeftArm   = 1 << 7,
        ClimberRightArm  = 1 << 8,
        ClimberLeftLeg   = 1 << 9,
        /// <summary>
        /// Highest bit in use is 1 &lt;&lt; 10; the int backing leaves bits up to 31.
        /// </summary>
        ClimberRightLeg  = 1 << 10,
    }
}
