/*
 * Static table from each SoundEffect to its spatial mode, mixer category and candidate clips.
 * AudioEventManager reads it once per play and picks one clip from the list at random.
 */
using System.Collections.Generic;
using A = Code.Shared.AddressableName;

namespace Code.Shared
{
    /// <summary>
    /// Addressables may be empty, as for None; AudioEventManager then plays nothing.
    /// </summary>
    public sealed class SoundEffectDefinition
    {
        public SpatialMode SpatialMode;
        public AudioCategory Category;
        public AddressableName[] Addressables;
    }

    public static class SoundEffectRegistry
    {
        /// <summary>
        /// None maps to a UI entry with no clips, so playing it returns before any clip is loaded.
        /// Some effects share clips: UiSelect reuses ItemSwitch's and Dash reuses PlayerRoll's.
        /// Lists of variants vary repeated sounds; TestWandHit, for example, picks among four.
        /// RadioMusic and NoclipMusic are the only Music entries, so the Music volume scales them
        /// and the Sfx volume scales the rest. Far entries such as ShotgunFire and BeholderDeath
        /// fall to ApplySpatialMode's default 5–120 range.
        /// </summary>
        private static readonly Dictionary<SoundEffect, SoundEffectDefinition> _definitions = new()
        {
            [SoundEffect.None] = Sfx(SpatialMode.UI),
            [SoundEffect.ShotgunFire] = Sfx(SpatialMode.Far, A.Koth__Audio__Guns__Shotgun__Fire),
            [SoundEffect.TestWandFire] = Sfx(SpatialMode.Medium, A.Koth__Audio__Magic__Wand__Fire),
            [SoundEffect.TestWandHit] = Sfx(SpatialMode.Medium, A.Koth__Audio__Magic__Wand__Hit1, A.Koth__Audio__Magic__Wand__Hit2,
                A.Koth__Audio__Magic__Wand__Hit3, A.Koth__Audio__Magic__Wand__Hit4),
            [SoundEffect.ItemSwitch] = Sfx(SpatialMode.Near, A.Koth__Audio__Meta__ItemSwitch),
            [SoundEffect.ImpactFlesh] = Sfx(SpatialMode.Medium, A.Koth__Audio__Impacts__Flesh1, A.Koth__Audio__Impacts__Flesh2,
                A.Koth__Audio__Impacts__Flesh3, A.Koth__Audio__Impacts__Flesh4, A.Koth__Audio__Impacts__Flesh5),
            [SoundEffect.ImpactSoft] = Sfx(SpatialMode.Near, A.Koth__Audio__Impacts__Soft1, A.Koth__Audio__Impacts__Soft2),
            [SoundEffect.ImpactMedium] = Sfx(SpatialMode.Medium, A.Koth__Audio__Impacts__Medium1, A.Koth__Audio__Impacts__Medium2),
            [SoundEffect.ImpactHard] = Sfx(SpatialMode.Medium, A.Koth__Audio__Impacts__Hard1, A.Koth__Audio__Impacts__Hard2),
            [SoundEffect.FootstepBasic] = Sfx(SpatialMode.Near, A.Koth__Audio__Footsteps__Player__tile1, A.Koth__Audio__Footsteps__Player__tile2,
                A.Koth__Audio__Footsteps__Player__tile3, A.Koth__Audio__Footsteps__Player__tile4),
            [SoundEffect.PlayerJump] = Sfx(SpatialMode.Near, A.Koth__Audio__Jumps__Jump1, A.Koth__Audio__Jumps__Jump2,
                A.Koth__Audio__Jumps__Jump3, A.Koth__Audio__Jumps__Jump4, A.Koth__Audio__Jumps__Jump5),
            [SoundEffect.PlayerRoll] = Sfx(SpatialMode.Near, A.Koth__Audio__Rolls__Roll),
            [SoundEffect.PlayerDeath] = Sfx(SpatialMode.Medium, A.Koth__Audio__Deaths__Death),
            [SoundEffect.SeagullHurt] = Sfx(SpatialMode.Medium, A.Koth__Audio__Seagull__Hit1, A.Koth__Audio__Seagull__Hit3,
                A.Koth__Audio__Seagull__Hit4, A.Koth__Audio__Seagull__Hit5),
            [SoundEffect.SeagullAmbient] = Sfx(SpatialMode.Ambient, A.Koth__Audio__Seagull__Ambient1, A.Koth__Audio__Seagull__Ambient5,
                A.Koth__Audio__Seagull__Ambient6),
            [SoundEffect.SeagullDeath] = Sfx(SpatialMode.Medium, A.Koth__Audio__Seagull__Death1, A.Koth__Audio__Seagull__Death3),
            [SoundEffect.BeholderHurt] = Sfx(SpatialMode.Medium, A.Koth__Audio__Beholder__Hurt1, A.Koth__Audio__Beholder__Hurt2,
                A.Koth__Audio__Beholder__Hurt3),
            [SoundEffect.BeholderAmbient] = Sfx(SpatialMode.Ambient, A.Koth__Audio__Beholder__Ambience),
            [SoundEffect.BeholderDeath] = Sfx(SpatialMode.Far, A.Koth__Audio__Beholder__Death),
            [SoundEffect.BeholderCollide] = Sfx(SpatialMode.Medium, A.Koth__Audio__Beholder__Collide1, A.Koth__Audio__Beholder__Collide2,
                A.Koth__Audio__Beholder__Collide3),
            [SoundEffect.PlayerConnect] = Sfx(SpatialMode.UI, A.Koth__Audio__Meta__PlayerConnect),
            [SoundEffect.PlayerDisconnect] = Sfx(SpatialMode.UI, A.Koth__Audio__Meta__PlayerDisconnect),
            [SoundEffect.RadioMusic] = Music(SpatialMode.Medium, A.Koth__Audio__Music__Waiting5, A.Koth__Audio__Music__EscapeMatch,
                A.Koth__Audio__Music__CircusKid, A.Koth__Audio__Music__Mountain, A.Koth__Audio__Music__ScryingMyOrbRn, A.Koth__Audio__Music__LowHealth),
            [SoundEffect.NoclipMusic] = Music(SpatialMode.Medium, A.Koth__Audio__Dreamscape),
            [SoundEffect.SliderTransition] = Sfx(SpatialMode.Near, A.Climber__Audio__Release1, A.Climber__Audio__Release2, A.Climber__Audio__Release3),
            [SoundEffect.ClimberStep] = Sfx(SpatialMode.Medium, A.Climber__Audio__Grip1, A.Climber__Audio__Grip2, A.Climber__Audio__Grip3),
            [SoundEffect.UiSelect] = Sfx(SpatialMode.Near, A.Koth__Audio__Meta__ItemSwitch),
            [SoundEffect.Dash] = Sfx(SpatialMode.Near, A.Koth__Audio__Rolls__Roll),
        };

        /// <summary>
        /// An effect with no entry throws KeyNotFoundException rather than returning null.
        /// </summary>
        public static SoundEffectDefinition Get(SoundEffect effect) => _definitions[effect];

        /// <summary>
        /// params gathers the listed names into the array; listing none gives an empty one.
        /// </summary>
        private static SoundEffectDefinition Sfx(SpatialMode mode, params AddressableName[] clips) =>
            new SoundEffectDefinition { SpatialMode = mode, Category = AudioCategory.Sfx, Addressables = clips };

        /// <summary>
        /// Same as Sfx, but routed to the Music category so the music volume applies.
        /// </summary>
        private static SoundEffectDefinition Music(SpatialMode mode, params AddressableName[] clips) =>
            new SoundEffectDefinition { SpatialMode = mode, Category = AudioCategory.Music, Addressables = clips };
    }
}
