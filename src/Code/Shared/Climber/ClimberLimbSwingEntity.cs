using UnityEngine;
using LiteEntitySystem;

namespace Code.Shared.Climber
{
    // A climber limb's brief melee strike: an invisible, gravity-free projectile that lives
    // for 0.05 s and deals flesh damage on contact.
    public class ClimberLimbSwingEntity : BaseProjectileEntity
    {
        public const float Reach = 2f;
        public const float SwingRadius = 0.2f;
        public const float SwingDamage = 25f;

        // The default hit mask without the Interactable layer.
        private static readonly int SwingMask =
            BaseProjectileEntity.DefaultHitMask & ~LayerMask.GetMask("Interactable");

        public ClimberLimbSwingEntity(EntityParams entityParams) : base(entityParams) { }

        public override GameType Game => GameType.Climber;
        protected override bool HasVisual => false;  // the limb itself is the visual
        protected override float Radius => SwingRadius;
        /// <summary>
        /// Leaving out the Interactable layer keeps swings from registering hits on Interactable
        /// colliders.
        /// </summary>
        protected override int HitMask => SwingMask;
        /// <summary>
        /// With no drag or gravity, 40 units/s over the 0.05 s lifespan covers exactly 2 units,
        /// matching Reach; change speed and lifespan together.
        /// </summary>
        protected override float InitialSpeed => 40f;
        protected override float LifespanSeconds => 0.05f;
        protected override bool IsGravityAffected => false;
        protected override float DragPerSecond => 0f;
        protected override float Damage => SwingDamage;
        public override bool IsMelee => true;
        protected override SoundEffect OnImpactSoundEffect => SoundEffect.ImpactFlesh;
        protected override SoundEffect OnHurtboxSoundEffect => SoundEffect.ImpactFlesh;
        protected override SurfaceMark ImpactMark => SurfaceMark.Blood;
    }
}
