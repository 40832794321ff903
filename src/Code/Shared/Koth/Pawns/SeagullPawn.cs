/*
 * The seagull NPC: a small flying pawn with its own assets, health, collider size, and hurt,
 * ambient, and death sounds.
 */
using LiteEntitySystem;

namespace Code.Shared.Koth
{
    public class SeagullPawn : FlyingNpcPawn
    {
        protected override AddressableName CoreAssetPath => AddressableName.Koth__Pawns__Seagull_Core;
        protected override AddressableName VisualAssetPath => AddressableName.Koth__Pawns__Seagull_Visual;
        /// <summary>
        /// At 20 health, with a 0.3 radius and 0.6 height collider, it is small and easy to kill.
        /// </summary>
        protected override ushort DefaultMaxHealth => 20;
        protected override float ColliderRadius => 0.3f;
        protected override float ColliderHeight => 0.6f;

        public override SoundEffect GetHurtSoundEffect()
        {
            return SoundEffect.SeagullHurt;
        }

        protected override SoundEffect GetAmbientSoundEffect() => SoundEffect.SeagullAmbient;
        protected override SoundEffect GetDeathSoundEffect() => SoundEffect.SeagullDeath;

        public SeagullPawn(EntityParams entityParams) : base(entityParams)
        {
        }
    }
}
