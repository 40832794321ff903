/*
 * Behaviour for a climber limb held as an item. The core asset is looked up from the socket slot
 * that the mounted part fits, and the visual comes from the part itself. Firing is silent, has a
 * 0.5 s cooldown, and spawns a predicted ClimberLimbSwingEntity through the player.
 */
using UnityEngine;
using LiteEntitySystem;

namespace Code.Shared.Climber
{
    public class ClimberLimbBehavior : HeldItemBehavior
    {
        private readonly ItemType _part;

        public ClimberLimbBehavior(ItemType part) { _part = part; }

        // The core is selected by the mounted part's socket.
        public override AddressableName CoreAsset => ClimberPartRegistry.SlotCore(ClimberPartRegistry.SlotOf(_part));
        public override AddressableName VisualAsset => ClimberPartRegistry.VisualOf(_part).Value;
        public override SoundEffect FireSound => SoundEffect.None;
        public override Vector3 MuzzleOffset => new Vector3(0f, -0.1f, 0.1f);
        public override float FireCooldownSeconds => 0.5f;

        protected override void SpawnProjectile(BasePlayablePawnLogic player, ProjectileInitParams initParams) =>
            player.AddPredictedEntity<ClimberLimbSwingEntity>(initParams.Init);
    }
}
