/*
 * Wraps a climber's held item: it stores the item transform and its grip point, creates a holder
 * object under the pawn when first asked, and owns a ClimberHeldPose that turns item clips into
 * hold inputs. SetItemClips must run before FillHold, because FillHold samples the pose without a
 * null check. FillHold keeps the last sample and reuses it while its seven arguments repeat
 * exactly. Setting or clearing clips empties that cache.
 */
using UnityEngine;

namespace Code.Shared.Climber
{
    public sealed class ClimberHeldItemRig : IHeldItemRig
    {
        private readonly ClimberPawn _pawn;
        private Transform _holder;
        private ClimberHeldPose _pose;
        private Transform _secondaryGrip;

        /// <summary>
        /// Holds the last sampled hold, the arguments that produced it, and whether it may be
        /// reused. _cacheValid stays false until the first sample and after every clip change.
        /// </summary>
        private ClimberPose.HoldInputs _cached;
        private (float fire, int variant, float idle, float yaw, float pitch, bool mirror, bool twoHanded) _cacheKey;
        private bool _cacheValid;

        public Transform Item { get; private set; }
        public Transform GripPoint { get; private set; }
        public ItemAnimationDriver Driver { get; private set; }
        public bool HasClips => _pose != null && _pose.HasClips;

        public ClimberHeldItemRig(ClimberPawn pawn) => _pawn = pawn;

        public Transform HolderTransform
        {
            get
            {
                // Created on first access and parented without keeping world position, so the new
                // object's identity local transform puts it at the pawn's origin.
                if (_holder == null)
                {
                    _holder = new GameObject("HeldItemHolder").transform;
                    _holder.SetParent(_pawn.UnityObject.transform, false);
                }
                return _holder;
            }
        }

        public void SetHeldItemLocalTransform(Transform heldItemTransform, Vector3 authoredScale)
        {
            Item = heldItemTransform;
            // Finds the first GripPoint on the item or its children, and stays null when there is
            // none.
            GripPoint = heldItemTransform != null
                ? heldItemTransform.GetComponentInChildren<GripPoint>()?.transform : null;
            if (Item == null)
                return;
            Item.localScale = authoredScale;
            HeldItemPlacement.AlignItemToHand(Item, GripPoint);
        }

        public void SetItemClips(AnimationClip idleClip, AnimationClip[] fireClips,
            AnimationClip reloadClip, float stanceYawDegrees)
        {
            // The pose armature is built once on the first clip set and reused afterwards. Later
            // calls only swap its clips.
            _pose ??= new ClimberHeldPose(_pawn.UnityObject.transform);
            _pose.SetClips(idleClip, fireClips, stanceYawDegrees);
            _cacheValid = false;
        }

        public void ClearItemClips()
        {
            _pose?.ClearClips();
            _cacheValid = false;
        }

        public void SetItemAnimationDriver(ItemAnimationDriver driver) => Driver = driver;
        public void ClearItemAnimationDriver() => Driver = null;

        public void SetSecondaryGripTarget(Transform target) => _secondaryGrip = target;
        public void ClearSecondaryGripTarget() => _secondaryGrip = null;

        public void FillHold(ref ClimberPose.BodyInputs inputs, float itemFireElapsed, int fireVariant,
            float idleTime, float aimYaw, float aimPitch, bool mirror, bool twoHanded)
        {
            (float fire, int variant, float idle, float yaw, float pitch, bool mirror, bool twoHanded) key = (
                itemFireElapsed, fireVariant, idleTime, aimYaw, aimPitch, mirror, twoHanded);
            // Tuple equality compares every field exactly, so an idle time that advances each
            // frame forces a resample. A frame with identical inputs copies the cached hold
            // instead.
            if (!_cacheValid || key != _cacheKey)
            {
                _pose.Sample(itemFireElapsed, fireVariant, idleTime, aimYaw, aimPitch,
                    mirror, twoHanded, Item, GripPoint, _secondaryGrip, Driver, ref _cached);
                _cacheKey = key;
                _cacheValid = true;
            }
            inputs.Hold = _cached;
        }

        public void Destroy()
        {
            _pose?.Destroy();
            _pose = null;
            if (_holder != null)
                Object.Destroy(_holder.gameObject);
        }
    }
}
