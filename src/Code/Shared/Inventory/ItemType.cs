/*
 * Numbers every item type. Empty is zero, so a default value reads as empty. Shared pickups take 1
 * to 3, and climber parts take one block of ten per model, from 110 to 145.
 */
namespace Code.Shared
{
    public enum ItemType
    {
        Empty = 0,

        // Shared physical pickups.
        KothShotgun       = 1,
        KothTestWand      = 2,
        KothHealthPotion  = 3,

        // Climber body parts. One variant per model.
        // The numeric gaps leave room for KOTH-specific pickups before the Climber block.
        ClimberKnightHead       = 110,
        ClimberKnightTorso      = 111,
        ClimberKnightLeftArm    = 112,
        ClimberKnightRightArm   = 113,
        ClimberKnightLeftLeg    = 114,
        ClimberKnightRightLeg   = 115,

        ClimberSkeletonHead     = 120,
        ClimberSkeletonTorso    = 121,
        ClimberSkeletonLeftArm  = 122,
        ClimberSkeletonRightArm = 123,
        ClimberSkeletonLeftLeg  = 124,
        ClimberSkeletonRightLeg = 125,

        ClimberAbominationHead     = 130,
        ClimberAbominationTorso    = 131,
        ClimberAbominationLeftArm  = 132,
        ClimberAbominationRightArm = 133,
        ClimberAbominationLeftLeg  = 134,
        ClimberAbominationRightLeg = 135,

        ClimberXBotHead     = 140,
        ClimberXBotTorso    = 141,
        ClimberXBotLeftArm  = 142,
        ClimberXBotRightArm = 143,
        ClimberXBotLeftLeg  = 144,
        ClimberXBotRightLeg = 145,
    }
}
