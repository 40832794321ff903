/*
 * Flying NPC pawn with 40 default health, a small light collider, and its own hurt, ambient, death
 * and collision sounds. All behavior is inherited from FlyingNpcPawn; this class only supplies
 * values.
 */
using LiteEntitySystem;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Code.Shared.Koth
{
    public class BeholderPawn : FlyingNpcPawn
    {
        protected override AddressableName CoreAssetPath => AddressableName.Koth__Pawns__Beholder_Core;
        protected override AddressableName VisualAssetPath => AddressableName.Koth__Pawns__Beholder_Visual;
        protected override ushort DefaultMaxHealth => 40;
        //Very low weight so that this gets nudged around a lot from player/NPC collisions
        protected override float Weight => 1f;
        protected override float ColliderRadius => 0.5f;
        protected override float ColliderHeight => 1f;

        /// <summary>
        /// Public, unlike the other sound hooks, so code outside the pawn can fetch the hurt sound.
        /// </summary>
        public override SoundEffect GetHurtSoundEffect()
        {
            return SoundEffect.BeholderHurt;
        }

        protected override SoundEffect GetAmbientSoundEffect() => SoundEffect.BeholderAmbient;
        protected override SoundEffect GetDeathSoundEffect() => SoundEffect.BeholderDeath;
        protected override SoundEffect GetCollideSoundEffect() => SoundEffect.BeholderCollide;

        public BeholderPawn(EntityParams entityParams) : base(entityParams)
        {
        }
    }
}
