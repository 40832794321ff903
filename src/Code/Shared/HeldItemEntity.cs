using System;
using System.Collections.Generic;
using LiteEntitySystem;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Code.Shared
{
    /// <summary>
    /// Entity representing the item being held by the player. Owns the item's
    /// cosmetic visual, drives the held-item animator (item-side fire posed by
    /// the pawn's <see cref="ItemAnimator"/> when the owner is local/server),
    /// and forwards "use" actions to the per-item behavior in
    /// <see cref="HeldItemBehaviorRegistry"/>.
    /// </summary>
    public class HeldItemEntity : GamePredictableEntityLogic, IHasGameType
    {
        [SyncVarFlags(SyncFlags.LagCompensated)] 
        private SyncVar<HeldItemType> _itemType;
        /// <summary>
        /// Type whose prefab is currently shown. It can lag behind _itemType until SwapPrefabs
        /// runs.
        /// </summary>
        private HeldItemType _activeItemType;

        private IHeldItemRig _rig;

        /// <summary>Animator driven by the item's own AnimationSet clips (idle, fire +
        /// reload).</summary>
        private Animator _itemAnimator;
        private ItemAnimationSet _animationSet;

        private PlayableGraph _itemGraph;
        private AnimationMixerPlayable _itemMixer;
        private AnimationClipPlayable _itemIdlePlayable;
        private AnimationClipPlayable _itemFirePlayable;
        private AnimationClipPlayable _itemReloadPlayable;
        private float _itemFireDuration;

        /// <summary>
        /// Per item type: the core, the visual, and the core's default local scale. Switching back
        /// to a type reactivates its cached objects instead of loading them again. OnDestroy
        /// destroys every entry.
        /// </summary>
        private readonly Dictionary<HeldItemType, (AddressableGameObject, AddressableGameObject, Vector3)> _prefabCache = new();

        public GameType Game => ItemRegistry.GameOf(_itemType.Value);

        /// <summary>Muzzle point for an equipped firearm, resolved from the core root's <see cref="WeaponMuzzle"/>.</summary>
        public Transform MuzzleTransform { get; private set; }

        public HeldItemEntity(EntityParams entityParams) : base(entityParams)
        {
        }

        protected override void RegisterRPC(ref RPCRegistrator r)
        {
            base.RegisterRPC(ref r);
            r.BindOnChange(this, ref _itemType, OnHeldItemTypeSynced);
        }

        /// <summary>Set the held item without swapping prefabs — used by the pawn at slot-init time.</summary>
        public void SetInitialHeldItemType(HeldItemType itemType)
        {
            // Only the synced value changes here. The prefab swap happens in OnConstructed or in
            // the change callback.
            _itemType.Value = itemType;
        }

        public void SetHeldItemType(HeldItemType itemType)
        {
            _itemType.Value = itemType;
            SwapPrefabs(itemType);
        }

        protected override void OnConstructed()
        {
            // The rig comes from the parent pawn. Without one the item cannot be shown, so
            // construction fails with an exception.
            if (ParentId.IsValid && EntityManager.TryGetEntityById<LiteEntitySystem.Internal.InternalEntity>(ParentId, out var parent) &&
                parent is BasePlayablePawnLogic pawn)
            {
                _rig = pawn.HeldItemRig;
                SwapPrefabs(_itemType.Value);
            }
            else
            {
                throw new Exception("Held item instantiated without a parent pawn!");
            }
        }

        private void OnHeldItemTypeSynced(HeldItemType _)
        {
            SwapPrefabs(_itemType.Value);
        }

        private void SwapPrefabs(HeldItemType itemType)
        {
            if (itemType == _activeItemType) return;
            // With no rig, _activeItemType stays unchanged, so a later call with the same type
            // still tries again.
            if (_rig == null) return;

            if (_activeItemType != HeldItemType.None && _prefabCache.TryGetValue(_activeItemType, out var oldPrefabs))
            {
                // Only the core is hidden. The visual loads under the core's transform, so it is
                // hidden with it.
                oldPrefabs.Item1.SetActive(false);
            }

            // Per-item state is reset before loading, so nothing from the previous item survives
            // when the new one is None or lacks these components.
            MuzzleTransform = null;
            _itemAnimator = null;
            _animationSet = null;

            CleanupItemGraph();
            _rig.ClearItemAnimationDriver();
            _rig.ClearItemClips();
            
            _rig?.ClearSecondaryGripTarget();
            _rig?.SetHeldItemLocalTransform(null, Vector3.one);

            // This is set before the None return, so switching to None also counts as a swap.
            _activeItemType = itemType;

            if (itemType == HeldItemType.None) return;
            
            // new item
            if (!_prefabCache.TryGetValue(itemType, out var prefabs))
            {
                prefabs = LoadItem(itemType);
                _prefabCache[itemType] = prefabs;
            }
            else
            {
                prefabs.Item1.SetActive(true);
                // The rig transform was cleared above, so a cached item needs its saved default
                // scale applied again.
                _rig.SetHeldItemLocalTransform(prefabs.Item1.GameObject.transform, prefabs.Item3);
            }

            if (prefabs.Item1.GameObject.TryGetComponent(out WeaponMuzzle muzzle))
            {
                MuzzleTransform = muzzle.MuzzleTransform;
            }

            _itemAnimator = prefabs.Item1.GameObject.GetComponentInChildren<Animator>();

            if (prefabs.Item1.GameObject.TryGetComponent(out ItemAnimationSet animSet))
            {
                _animationSet = animSet;

                // Item fire/reload only need a graph if the matching clip is wired in. The
                // item animator still exists if it carries clips, so we don't tie graph creation
                // to that.
                if (animSet.itemFireClip != null || animSet.itemReloadClip != null || animSet.itemIdleClip != null)
                {
                    // The graph needs an Animator as its output target, so one is added when the
                    // item has clips but no Animator.
                    if (_itemAnimator == null)
                        _itemAnimator = prefabs.Item1.GameObject.AddComponent<Animator>();
                    SetupItemGraph(animSet);
                    _rig.SetItemAnimationDriver(new ItemAnimationDriver(EvaluateItemAnimation));
                }

                // Player-side clips for the pawn's ItemAnimator. The rig no-ops this when
                // PlayerItemAnimator is missing, which happens on the person's avatar
                // portrait.
                _rig.SetItemClips(
                    animSet.playerIdleClip,
                    animSet.playerFireClips,
                    animSet.playerReloadClip,
                    animSet.playerStanceYawDegrees);
            }
            
            // grip a second grip with our left hand, for example an Akimbo when Dual Wielding
            if (prefabs.Item1.GameObject.GetComponentInChildren<SecondaryGripPoint>() is { } grip)
            {
                _rig?.SetSecondaryGripTarget(grip.transform);
            }
        }

        /// <summary>
        /// The core loads synchronously because the muzzle, animator and grip lookups need it right
        /// away. The visual loads asynchronously and only on clients. On the server it stays
        /// unloaded but is still cached and destroyed.
        /// </summary>
        private (AddressableGameObject, AddressableGameObject, Vector3) LoadItem(HeldItemType itemType)
        {
            var behavior = HeldItemBehaviorRegistry.Get(itemType);
            Transform parent = _rig?.HolderTransform;

            AddressableGameObject core = new();
            core.LoadSync(behavior.CoreAsset, parent);
            core.GameObject.AddComponent<HeldItemRoot>();
            // The scale is captured right after load, before anything changes it, and reused
            // whenever the item is reactivated.
            Vector3 defaultScale = core.GameObject.transform.localScale;
            _rig?.SetHeldItemLocalTransform(core.GameObject.transform, defaultScale);

            // Held items hang off the hand holder; their own colliders (barrel, guard,
            // wrist of a BoltActionRifle) never represent the wielder, but sometimes
            // stick out far enough to erroneously hit ground / walls / interactable detectors.
            // We typically only need the visual anyhow.
            foreach (var itemCollider in core.GameObject.GetComponentsInChildren<Collider>(true))
                itemCollider.enabled = false;

            bool isPortraitRender = (!EntityManager.IsServer && GetParent<BasePlayablePawnLogic>() is
            {
                IsLocalControlled: true
            });
            // NameToLayer returns -1 when the layer is missing, and that skips the relayering.
            int portraitLayer = isPortraitRender ? LayerMask.NameToLayer("PlayerPortrait") : -1;
            if (portraitLayer >= 0) GameObjectLayers.SetRecursive(core.GameObject, portraitLayer);
            
            AddressableGameObject visual = new();
            if (!EntityManager.IsServer)
            {
                visual.Load(behavior.VisualAsset, core.GameObject.transform);
                visual.OnLoaded(v =>
                {
                    // Because the visual loads asynchronously, rebinding, layering and styling
                    // wait until it exists.
                    SkinnedMeshRebinder.RebindToSkeleton(v, core.GameObject.transform);
                    if (portraitLayer >= 0) GameObjectLayers.SetRecursive(v, portraitLayer);
                    EntityStyle.ApplyTo(core.GameObject, Game, EntityManager.GetSingleton<UnityPhysicsManager>().ServerId, false);
                });
            }

            return (core, visual, defaultScale);
        }

        private void SetupItemGraph(ItemAnimationSet animSet)
        {
            CleanupItemGraph();
            if (_itemAnimator == null) return;

            _itemGraph = PlayableGraph.Create("ItemAnimation");
            // In manual mode the graph advances only through EvaluateItemAnimation, so the pose
            // follows the times passed in, not frame time.
            _itemGraph.SetTimeUpdateMode(DirectorUpdateMode.Manual);

            var output = AnimationPlayableOutput.Create(_itemGraph, "Output", _itemAnimator);

            // Idle, fire, and reload inputs (fire/reload weight 0 at rest; same logic as
            // pawn FP/TP mixers, but clips are owned by the item
            _itemMixer = AnimationMixerPlayable.Create(_itemGraph, 3);
            output.SetSourcePlayable(_itemMixer);

            if (animSet.itemIdleClip != null)
            {
                _itemIdlePlayable = AnimationClipPlayable.Create(_itemGraph, animSet.itemIdleClip);
                _itemGraph.Connect(_itemIdlePlayable, 0, _itemMixer, 0);
            }

            if (animSet.itemFireClip != null)
            {
                _itemFirePlayable = AnimationClipPlayable.Create(_itemGraph, animSet.itemFireClip);
                _itemFireDuration = animSet.itemFireClip.length;
                _itemFirePlayable.SetDuration(_itemFireDuration);
                _itemGraph.Connect(_itemFirePlayable, 0, _itemMixer, 1);
            }

            if (animSet.itemReloadClip != null)
            {
                _itemReloadPlayable = AnimationClipPlayable.Create(_itemGraph, animSet.itemReloadClip);
                _itemReloadPlayable.SetDuration(animSet.itemReloadClip.length);
                _itemGraph.Connect(_itemReloadPlayable, 0, _itemMixer, 2);
            }

            _itemGraph.Play();
            // An elapsed time of -1 means no fire is active. The starting pose is idle, or fire
            // frame 0 if there is no idle clip.
            EvaluateItemAnimation(-1f, 0f);
        }

        private void CleanupItemGraph()
        {
            if (_itemGraph.IsValid())
                _itemGraph.Destroy();
        }

        /// <summary>
        /// Drive the item graph by sim time + elapsed-of-current-press (does not touch Animator.GetBehaviour).
        /// Mirrors `BasePlayablePawnLogic.EvaluateItemAnimation` for the held-item-owned clips.
        /// </summary>
        public void EvaluateItemAnimation(float itemFireElapsed, float simulationTime)
        {
            if (!_itemGraph.IsValid() || !_itemMixer.IsValid())
                return;

            // Fire plays only while elapsed is in [0, duration). For example, with a 0.3 s clip
            // and 0.35 elapsed, this falls through to idle.
            if (_itemFirePlayable.IsValid() && itemFireElapsed >= 0f && itemFireElapsed < _itemFireDuration)
            {
                _itemFirePlayable.SetTime(itemFireElapsed);
                SetItemMixerWeights(0f, 1f);
            }
            else if (_itemIdlePlayable.IsValid())
            {
                _itemIdlePlayable.SetTime(simulationTime);
                SetItemMixerWeights(1f, 0f);
            }
            else if (_itemFirePlayable.IsValid())
            {
                _itemFirePlayable.SetTime(0);
                SetItemMixerWeights(0f, 1f);
            }

            _itemGraph.Evaluate();
        }

        private void SetItemMixerWeights(float idle, float fire)
        {
            _itemMixer.SetInputWeight(0, idle);
            _itemMixer.SetInputWeight(1, fire);
            // Reload weight is always set to 0 here; this driver only blends idle and fire.
            if (_itemReloadPlayable.IsValid())
                _itemMixer.SetInputWeight(2, 0f);
        }

        public void Use(FireAction fireAction)
        {
            if (_itemType.Value == HeldItemType.None) return;
            // If the synced type changed but no swap has run yet, it is caught up here before
            // firing.
            if (_itemType.Value != _activeItemType) SwapPrefabs(_itemType.Value);

            var caster = GetParent<BasePlayablePawnLogic>();
            // On clients, pawns that are not locally controlled stop here. Only the server and the
            // local owner run the fire behavior.
            if (!EntityManager.IsServer && !caster.IsLocalControlled) return;

            HeldItemBehaviorRegistry.Get(_itemType.Value).OnFire(caster, this, fireAction);
        }

        protected override void OnDestroy()
        {
            CleanupItemGraph();

            // Only clear the driver/clips in non-local modes — the pawn's ItemAnimator
            // is shared and persists; replacing the driver here would silently kill the
            // pawn's idle. For local-controlled pawns, the destroyed item never bound a
            // driver in the first place.
            if (!IsLocal && _rig != null)
            {
                _rig.ClearItemAnimationDriver();
                _rig.ClearItemClips();
            }

            // Every cached item is destroyed here, including inactive ones, both core and visual.
            foreach (var pair in _prefabCache)
            {
                pair.Value.Item1.Destroy();
                pair.Value.Item2.Destroy();
            }

            _prefabCache.Clear();
        }
    }
}
