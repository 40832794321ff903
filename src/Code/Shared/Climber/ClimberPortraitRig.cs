using UnityEngine;

namespace Code.Shared.Climber
{
    //Menu-side portrait: a ClimberRig (the same rig the live climber uses) refreshed every frame; the camera, the part catalog and the layer plumbing stay in each consumer.
    public sealed class ClimberPortraitRig : MonoBehaviour
    {
        internal ClimberRig Rig;

        //when the rig refreshed, re-apply the layers to everything it may have spawned
        private void Update()
        {
            if (Rig == null || !Rig.RefreshStanding(transform)) return;

            GameObjectLayers.SetRecursive(gameObject, gameObject.layer);
            WorldRenderingLayers.Tag(gameObject, WorldRenderingLayers.Portrait);
        }

        private void OnDestroy()
        {
            // Rig may never have been assigned; the portrait destroys its rig along with itself,
            // and clearing the field stops any further use.
            Rig?.Destroy();
            Rig = null;
        }
    }
}
