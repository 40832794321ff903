using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
    public static class HurtboxColliderExtensions
    {
        /// <summary>
        /// Only colliders on the Hurtbox or Ragdoll layers resolve a parent, even if an
        /// IHurtboxParent sits above other colliders.
        /// </summary>
        private static readonly int HurtboxMask = LayerMask.GetMask("Hurtbox", "Ragdoll");

        public static bool TryGetHurtboxParent(this Collider collider,
            out IHurtboxParent hurtboxParent)
        {
            // For example, layer 9 gives 1<<9 = 512, which is tested against the mask bits.
            var isHurtbox = ((1 << collider.gameObject.layer) & HurtboxMask) != 0;
            // The search walks up from the collider, and the nearest IHurtboxParent wins.
            hurtboxParent = isHurtbox ? collider.GetComponentInParent<IHurtboxParent>() : null;
            return hurtboxParent != null;
        }

        public static HitClassification ClassifyHit(this Collider collider, IHurtboxParent owner,
            out IHurtboxParent hurtboxParent)
        {
            if (!TryGetHurtboxParent(collider, out hurtboxParent))
                return HitClassification.NotHurtbox;

            // For HurtboxLink, the resolved owner is whoever set Owner (e.g. the player
            // entity); compare against that rather than the link GameObject itself.
            var link = hurtboxParent as HurtboxLink;
            var resolvedOwner = link != null ? link.Owner : hurtboxParent;
            // This is a reference comparison. A link whose Owner is unset resolves to null and
            // matches only a null owner.
            return resolvedOwner == owner
                ? HitClassification.OwnerHurtbox
                : HitClassification.NonOwnerHurtbox;
        }
    }

    /// <summary>
    /// Condenses parenting of hurtboxes into just one class
    /// Avoids having to go up the hierachy
    /// I.E a hurtbox collider is a child to a ragdoll part -> go up to the components parent -> find ragdoll base -> from ragdoll base got to base entity (ECS side)
    /// </summary>
    public class HurtboxLink : MonoBehaviour, IHurtboxParent
    {
        /// <summary>
        /// Must be assigned before use. With a null Owner, both forwarding members throw a
        /// NullReferenceException.
        /// </summary>
        public IHurtboxParent Owner { get; set; } = null;

        public SoundEffect GetHurtSoundEffect() => Owner.GetHurtSoundEffect();
        public void ModifyHealth(ushort damage, DamageType damageType,
            PredictableEntityLogic damageSource, Vector3 hitDirection = default, Vector3 hitPoint = default,
            Collider hitCollider = null)
        {
            Owner.ModifyHealth(damage, damageType, damageSource, hitDirection, hitPoint, hitCollider);
        }
    }
}
