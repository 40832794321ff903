/*
 * Names each sound effect by a fixed numeric id, grouped under gunfire, combat, movement and voice
 * headings. Ids run from 1 to 27 without gaps, and the ushort backing fits each one in two bytes.
 */
namespace Code.Shared
{
    public enum SoundEffect : ushort
    {
        /// <summary>
        /// None is zero, so a default or cleared field plays no sound.
        /// </summary>
        None = 0,

        // Shared gunfire
        ShotgunFire     = 1,
        TestWandFire    = 2,
        TestWandHit     = 3,

        // Shared combat
        ItemSwitch      = 4,
        ImpactFlesh     = 5,
        ImpactSoft      = 6,
        ImpactMedium    = 7,
        ImpactHard      = 8,

        // Shared movement
        FootstepBasic   = 9,
        PlayerJump      = 10,
        PlayerRoll      = 11,

        // Shared live/death voice
        PlayerDeath     = 12,
        SeagullHurt     = 13,
        SeagullAmbient  = 14,
        SeagullDeath    = 15,
        BeholderHurt    = 16,
        BeholderAmbient = 17,
        BeholderDeath   = 18,
        BeholderCollide = 19,
        /// <summary>
        /// The entries from here on sit under the voice heading but cover connection, music, UI and
        /// movement sounds.
        /// </summary>
        PlayerConnect   = 20,
        PlayerDisconnect = 21,
        RadioMusic       = 22,
        NoclipMusic      = 23,
        SliderTransition = 24,
        ClimberStep      = 25,
        UiSelect         = 26,
        Dash             = 27,
    }
}
