/*
 * Runs a humanoid ragdoll that the server simulates and clients only replay. On the server,
 * Initialize stores the spawn pose. BuildBody, called from the base OnConstructed, then loads the
 * core prefab, places its bones at that pose and frees their rigidbodies. After each physics step,
 * SyncFromPhysics packs the bones into sync vars: compressed rotations relative to the parent bone
 * for the trunk and upper limbs, and a single hinge angle for each forearm and shin. Clients make
 * the core kinematic, remove its joints, and each VisualUpdate rebuild world rotations down the
 * bone chain. Torn limbs are kept in a replicated flag set that both sides collapse; the server
 * also takes them out of physics, drops replacement parts, and destroys the body once the set
 * reaches All.
 */
using UnityEngine;
using LiteEntitySystem;
using Code.Shared.Climber;

namespace Code.Shared
{
    public class BaseHumanoidRagdollEntity : BaseRagdollEntity
    {
        /// <summary>
        /// The core object carries the Animator, bone rigidbodies and joints that posing and hit
        /// lookup use. The visual object is loaded beneath it only on clients, and OnVisualLoaded
        /// rebinds its skinned meshes to the core skeleton.
        /// </summary>
        public AddressableGameObject CoreAddressable { get; private set; } = new();
        public AddressableGameObject VisualAddressable { get; private set; } = new();

        /// <summary>
        /// These names are replicated so clients load the same prefabs in BuildBody; a visual name
        /// of None means the core object is styled directly.
        /// </summary>
        private SyncVar<AddressableName> _coreAssetName;
        private SyncVar<AddressableName> _visualAssetName;

        /// <summary>
        /// The pose is replicated bone by bone. Hips holds a world rotation and every other bone
        /// holds a rotation relative to its BoneParent entry. Interpolation lets clients blend
        /// between ticks before ComputeWorldRotations composes the values.
        /// </summary>
        [SyncVarFlags(SyncFlags.Interpolated)]
        private SyncVar<CompressedQuaternion> _hips;
        [SyncVarFlags(SyncFlags.Interpolated)]
        private SyncVar<CompressedQuaternion> _spine;
        [SyncVarFlags(SyncFlags.Interpolated)]
        private SyncVar<CompressedQuaternion> _head;
        [SyncVarFlags(SyncFlags.Interpolated)]
        private SyncVar<CompressedQuaternion> _leftUpperArm;
        [SyncVarFlags(SyncFlags.Interpolated)]
        private SyncVar<CompressedQuaternion> _rightUpperArm;
        [SyncVarFlags(SyncFlags.Interpolated)]
        private SyncVar<CompressedQuaternion> _leftUpperLeg;
        [SyncVarFlags(SyncFlags.Interpolated)]
        private SyncVar<CompressedQuaternion> _rightUpperLeg;
        [SyncVarFlags(SyncFlags.Interpolated)]
        private SyncVar<ByteAngle> _leftLowerArm;
        [SyncVarFlags(SyncFlags.Interpolated)]
        private SyncVar<ByteAngle> _rightLowerArm;
        [SyncVarFlags(SyncFlags.Interpolated)]
        private SyncVar<ByteAngle> _leftLowerLeg;
        [SyncVarFlags(SyncFlags.Interpolated)]
        private SyncVar<ByteAngle> _rightLowerLeg;

        /// <summary>
        /// Indexed by HumanoidBone in BoneMapping order, and null until BuildBody, which is why
        /// TryResolvePart and PartTransform check it.
        /// </summary>
        private Transform[] _boneTransforms;
        /// <summary>
        /// These are plain fields, not sync vars, so only the server path (SetupServerPhysics and
        /// CaptureHingeAxes) can rely on them.
        /// </summary>
        private Vector3 _initialVelocity;
        private Quaternion[] _initialWorldRotations;
        private Vector3[] _initialWorldPositions;

        // Hinge axes of the lower limbs
        private Vector3[] _hingeAxes = new Vector3[4]; // LeftLowerArm, RightLowerArm, LeftLowerLeg, RightLowerLeg

        // Scratch array for visual update (reused every frame)
        private Quaternion[] _worldRotations = new Quaternion[(int)HumanoidBone.Count];

        public BaseHumanoidRagdollEntity(EntityParams entityParams) : base(entityParams)
        {
        }

        /// <summary>
        /// Flags are only ever added, in RemoveAppendage, and the change binding makes clients
        /// reapply them. A part model of None makes AppendageOf(byte) return -1, so no limb can
        /// tear.
        /// </summary>
        private SyncVar<HumanoidAppendages> _missing;
        private SyncVar<ClimberPartModel> _partModel;

        /// <summary>
        /// Hips and Spine fall to None, so they count as trunk; for example, LeftLowerArm maps to
        /// LeftArm.
        /// </summary>
        private static HumanoidAppendages AppendageOf(HumanoidBone bone) => bone switch
        {
            HumanoidBone.Head => HumanoidAppendages.Head,
            HumanoidBone.LeftUpperArm or HumanoidBone.LeftLowerArm => HumanoidAppendages.LeftArm,
            HumanoidBone.RightUpperArm or HumanoidBone.RightLowerArm => HumanoidAppendages.RightArm,
            HumanoidBone.LeftUpperLeg or HumanoidBone.LeftLowerLeg => HumanoidAppendages.LeftLeg,
            HumanoidBone.RightUpperLeg or HumanoidBone.RightLowerLeg => HumanoidAppendages.RightLeg,
            _ => HumanoidAppendages.None,
        };

        /// <summary>
        /// Returns world rotations in HumanoidBone order, the layout Initialize expects for
        /// worldRotations.
        /// </summary>
        public static Quaternion[] GetBoneRotations(Animator animator)
        {
            var rotations = new Quaternion[(int)HumanoidBone.Count];
            for (int i = 0; i < rotations.Length; i++)
                rotations[i] = animator.GetBoneTransform(BoneMapping[i]).rotation;
            return rotations;
        }

        /// <summary>
        /// Same layout as GetBoneRotations, but with world positions for the bonePositions
        /// argument.
        /// </summary>
        public static Vector3[] GetBonePositions(Animator animator)
        {
            var positions = new Vector3[(int)HumanoidBone.Count];
            for (int i = 0; i < positions.Length; i++)
                positions[i] = animator.GetBoneTransform(BoneMapping[i]).position;
            return positions;
        }

        /// <summary>
        /// BuildBody reads the stored arrays, so this must run first. The arrays are kept by
        /// reference, and only the sync-var values reach clients.
        /// </summary>
        public void Initialize(Vector3 position, Quaternion[] worldRotations, Vector3[] bonePositions, Vector3 velocity, 
            AddressableName coreAssetName, AddressableName visualAssetName, EntitySharedReference inventory, GameType gameType, ClimberPartModel partModel = ClimberPartModel.None)
        {
            _partModel.Value = partModel;
            _coreAssetName.Value = coreAssetName;
            _visualAssetName.Value = visualAssetName;
            _gameType.Value = gameType;
            _rootPosition.Value = position;
            _initialVelocity = velocity;
            _initialWorldRotations = worldRotations;
            _initialWorldPositions = bonePositions;
            SetInventory(inventory);
        }

        protected override void BuildBody()
        {
            // Loads synchronously, because everything below needs the core object at once.
            CoreAddressable.LoadSync(_coreAssetName.Value, _physicsManager.Root);

            // Hurtboxes resolve to this entity through the core root. The body can only be
            // interacted with when it has an inventory to open.
            CoreAddressable.GameObject.AddComponent<HurtboxLink>().Owner = this;
            if (InventoryRef.IsValid)
                CoreAddressable.GameObject.AddComponent<InteractableLink>().Interactable = this;

            if (EntityManager.IsServer)
            {
                SetupServerPhysics();
            }
            else
            {
                SetupClientCore();

                // Styling waits for the visual load so that it also reaches the visual meshes;
                // without a visual it is applied at once.
                if (_visualAssetName.Value != AddressableName.None)
                {
                    VisualAddressable.Load(_visualAssetName.Value, CoreAddressable.GameObject.transform);
                    VisualAddressable.OnLoaded(OnVisualLoaded);
                    VisualAddressable.OnLoaded(_ => EntityStyle.ApplyTo(CoreAddressable.GameObject, _gameType.Value, _physicsManager.ServerId));
                }
                else
                {
                    EntityStyle.ApplyTo(CoreAddressable.GameObject, _gameType.Value, _physicsManager.ServerId);
                }
            }

            // Run at build time as well, so a client that arrives after a tear starts with those
            // limbs already collapsed.
            ApplyMissing();
        }

        protected override void RegisterRPC(ref RPCRegistrator r)
        {
            base.RegisterRPC(ref r);
            // Replicate a tear to every client (server-authored SyncVar) – clients collapse the missing bone.
            r.BindOnChange(this, ref _missing, OnMissingChanged);
        }

        private void OnMissingChanged(HumanoidAppendages _) => ApplyMissing();

        /// <summary>
        /// Only the server strips physics from torn bones. Clients already made every rigidbody
        /// kinematic and removed all joints in SetupClientCore.
        /// </summary>
        private void ApplyMissing()
        {
            // The change binding can fire before the core object exists; BuildBody calls this
            // again once it does.
            if (CoreAddressable.GameObject == null)
                return;

            // Collapse the visual skeleton.
            HumanoidAppendage.Collapse(CoreAddressable.GameObject.GetComponent<Animator>(), _missing.Value);

            // The server backs bones off the physics, so a torn one must leave it too.
            if (!EntityManager.IsServer || _boneRigidbodies == null)
                return;

            // The loop index doubles as a HumanoidBone because the rigidbody array follows that
            // order. For example, a torn LeftArm affects bones 3 and 4, which lose their joints
            // and colliders and turn kinematic. Knockback, NearestBone and Pull then skip them.
            for (int i = 0; i < _boneRigidbodies.Length; i++)
            {
                if (!HumanoidAppendage.Has(_missing.Value, AppendageOf((HumanoidBone)i)))
                    continue;

                var rigidbody = _boneRigidbodies[i];
                foreach (var joint in rigidbody.GetComponents<Joint>())
                    Object.Destroy(joint);
                foreach (var collider in rigidbody.GetComponentsInChildren<Collider>(true))
                    collider.enabled = false;
                rigidbody.isKinematic = true;
            }
        }

        /// <summary>
        /// Walks from the collider up through its parents to the first tracked bone. A collider
        /// under LeftLowerArm gives part 4 with torso false, while a hit on Spine gives part 1 with
        /// torso true. The method returns false when bones are not collected yet or no ancestor is
        /// a bone.
        /// </summary>
        public override bool TryResolvePart(Collider collider, out byte part, out bool torso)
        {
            part = 0;
            torso = false;
            if (_boneTransforms == null)
                return false;

            for (var transform = collider.transform; transform != null; transform = transform.parent)
            {
                int bone = System.Array.IndexOf(_boneTransforms, transform);
                if (bone >= 0)
                {
                    part = (byte)bone;
                    // A bone with no limb of its own hangs from the trunk, so count it toward the torso.
                    torso = AppendageOf((HumanoidBone)bone) == HumanoidAppendages.None;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Part bytes at or beyond the bone count are never attached.
        /// </summary>
        public override bool PartAttached(byte part) =>
            part < (int)HumanoidBone.Count && !HumanoidAppendage.Has(_missing.Value, AppendageOf((HumanoidBone)part));

        /// <summary>
        /// Returns null for out-of-range parts or before BuildBody has collected bones.
        /// </summary>
        public override Transform PartTransform(byte part) =>
            _boneTransforms == null || part >= _boneTransforms.Length ? null : _boneTransforms[part];

        /// <summary>
        /// Returns null on clients, where the rigidbody array is never filled, and for out-of-range
        /// parts.
        /// </summary>
        protected override Rigidbody PartBody(byte part) =>
            _boneRigidbodies == null || part >= _boneRigidbodies.Length ? null : _boneRigidbodies[part];

        protected override int AppendageCount => HumanoidAppendage.Each.Length;

        /// <summary>
        /// The result indexes HumanoidAppendage.Each and the strain arrays in the base class. It is
        /// -1 without a part model, so Strain ignores the part.
        /// </summary>
        protected override int AppendageOf(byte part) =>
            _partModel.Value != ClimberPartModel.None && part < (int)HumanoidBone.Count
                ? HumanoidAppendage.Index(AppendageOf((HumanoidBone)part))
                : -1;

        /// <summary>
        /// The appendage index came from AppendageOf, so Each maps it back to the flag.
        /// </summary>
        protected override void TearAppendage(int appendage) => RemoveAppendage(HumanoidAppendage.Each[appendage]);

        private void RemoveAppendage(HumanoidAppendages appendage)
        {
            // The root bone's pose is read before ApplyMissing turns it kinematic, so the dropped
            // part and the blood start from where the limb was. The flag write replicates to
            // clients, and the server applies it directly.
            var root = _boneRigidbodies[(int)RootBone(appendage)];
            DropPart(HumanoidAppendage.BodySlot(appendage), root.position, root.linearVelocity);
            Bleed(root.position, root.linearVelocity, 1.5f);
            _missing.Value |= appendage;
            ApplyMissing();

            // Lose the head and every limb and only the torso is left – drop that too, then die.
            if (_missing.Value == HumanoidAppendages.All)
            {
                // Index 0 is Hips. The torso part is dropped slightly above it and pushed upward,
                // then the inventory spills and the entity is destroyed, just as Die does.
                var hips = _boneRigidbodies[0];
                DropPart(1, hips.position + Vector3.up * 0.2f, hips.linearVelocity + Vector3.up);
                SpillInventory();
                Destroy();
            }
        }

        /// <summary>
        /// Each limb is represented by its upper bone. The default arm covers RightLeg and any
        /// other value.
        /// </summary>
        private static HumanoidBone RootBone(HumanoidAppendages appendage) => appendage switch
        {
            HumanoidAppendages.Head => HumanoidBone.Head,
            HumanoidAppendages.LeftArm => HumanoidBone.LeftUpperArm,
            HumanoidAppendages.RightArm => HumanoidBone.RightUpperArm,
            HumanoidAppendages.LeftLeg => HumanoidBone.LeftUpperLeg,
            _ => HumanoidBone.RightUpperLeg,
        };

        /// <summary>Drops the held limb that replaces a torn body part, if one is held.</summary>
        private void DropPart(int bodySlot, Vector3 worldPosition, Vector3 velocity)
        {
            // When the part model has no item for this slot, nothing is dropped.
            var part = ClimberPartRegistry.PartFor(_partModel.Value, bodySlot);
            if (part == ItemType.Empty)
                return;

            // Dropped items are initialized with positions local to the physics manager.
            var localPosition = _physicsManager.ToLocal(worldPosition);
            ServerManager.AddEntity<DroppedItemEntity>(e => e.Initialize(localPosition, new ItemStack(part), velocity));
        }

        private Transform[] CollectBoneTransforms(GameObject visual)
        {
            var animator = visual.GetComponent<Animator>();
            // Sized by BoneParent, which gives 11 bones.
            var bones = new Transform[BoneParent.Length];

            for (int i = 0; i < bones.Length; i++)
                bones[i] = animator.GetBoneTransform(BoneMapping[i]);

            return bones;
        }

        private void SetupServerPhysics()
        {
            var core = CoreAddressable.GameObject;
            core.transform.localPosition = _rootPosition.Value;
            // The animator is disabled so it no longer overwrites bones that physics and the sync
            // vars now drive.
            core.GetComponent<Animator>().enabled = false;
            _boneTransforms = CollectBoneTransforms(core);

            // Each bone is placed at its captured world pose before its rigidbody becomes dynamic.
            // Every bone needs a Rigidbody, since the result is used without a check.
            for (int i = 0; i < _boneTransforms.Length; i++)
            {
                _boneTransforms[i].position = _initialWorldPositions[i];
                _boneTransforms[i].rotation = _initialWorldRotations[i];
            }

            _boneRigidbodies = new Rigidbody[_boneTransforms.Length];
            for (int i = 0; i < _boneTransforms.Length; i++)
            {
                _boneRigidbodies[i] = _boneTransforms[i].GetComponent<Rigidbody>();
                _boneRigidbodies[i].isKinematic = false;
                // Every bone gets the same velocity, so the body keeps moving as a whole.
                _boneRigidbodies[i].linearVelocity = _initialVelocity;
            }

            // Runs after the bones are posed; on the server it also sends the first pose.
            CaptureHingeAxes();
        }

        private void SetupClientCore()
        {
            var core = CoreAddressable.GameObject;
            core.transform.localPosition = _rootPosition.Value;
            core.GetComponent<Animator>().enabled = false;
            _boneTransforms = CollectBoneTransforms(core);
            CaptureHingeAxes();

            // Nothing simulates on the client, and transforms follow the sync vars alone.
            foreach (var rigidbody in core.GetComponentsInChildren<Rigidbody>())
                rigidbody.isKinematic = true;
            foreach (var joint in core.GetComponentsInChildren<Joint>())
                Object.Destroy(joint);
        }

        private void OnVisualLoaded(GameObject visualObject)
        {
            SkinnedMeshRebinder.RebindToSkeleton(visualObject, CoreAddressable.GameObject.transform);
        }

        /// <summary>
        /// The axes must be set before SetWorldRotations, since the hinge angles are measured
        /// around them.
        /// </summary>
        private void CaptureHingeAxes()
        {
            _hingeAxes[0] = GetLocalHingeAxis((int)HumanoidBone.LeftLowerArm);
            _hingeAxes[1] = GetLocalHingeAxis((int)HumanoidBone.RightLowerArm);
            _hingeAxes[2] = GetLocalHingeAxis((int)HumanoidBone.LeftLowerLeg);
            _hingeAxes[3] = GetLocalHingeAxis((int)HumanoidBone.RightLowerLeg);

            if (EntityManager.IsServer)
                SetWorldRotations(_initialWorldRotations);
        }

        /// <summary>
        /// The parent's right direction is expressed in the child's local space and used as the
        /// only rotation axis for an elbow or knee.
        /// </summary>
        private Vector3 GetLocalHingeAxis(int boneIndex)
        {
            int parentIndex = BoneParent[boneIndex];
            return _boneTransforms[boneIndex].InverseTransformDirection(_boneTransforms[parentIndex].right).normalized;
        }

        private void SetWorldRotations(Quaternion[] world)
        {
            // Hips goes out as a world rotation; every other bone is converted relative to its
            // parent.
            _hips.Value = world[(int)HumanoidBone.Hips];
            _spine.Value = ToLocal(world, HumanoidBone.Spine);
            _head.Value = ToLocal(world, HumanoidBone.Head);
            _leftUpperArm.Value = ToLocal(world, HumanoidBone.LeftUpperArm);
            _rightUpperArm.Value = ToLocal(world, HumanoidBone.RightUpperArm);
            _leftUpperLeg.Value = ToLocal(world, HumanoidBone.LeftUpperLeg);
            _rightUpperLeg.Value = ToLocal(world, HumanoidBone.RightUpperLeg);
            _leftLowerArm.Value = ToLocalHinge(world, HumanoidBone.LeftLowerArm, _hingeAxes[0]);
            _rightLowerArm.Value = ToLocalHinge(world, HumanoidBone.RightLowerArm, _hingeAxes[1]);
            _leftLowerLeg.Value = ToLocalHinge(world, HumanoidBone.LeftLowerLeg, _hingeAxes[2]);
            _rightLowerLeg.Value = ToLocalHinge(world, HumanoidBone.RightLowerLeg, _hingeAxes[3]);
        }

        /// <summary>
        /// local = inverse(parentWorld) × childWorld, which ComputeWorldRotations reverses as
        /// parentWorld × local. For example, if parent and child are both turned 90° about Y, the
        /// local rotation is identity.
        /// </summary>
        private CompressedQuaternion ToLocal(Quaternion[] world, HumanoidBone bone)
        {
            int parent = BoneParent[(int)bone];
            return Quaternion.Inverse(world[parent]) * world[(int)bone];
        }

        /// <summary>
        /// Only the angle about the hinge axis survives; any twist off that axis is lost.
        /// </summary>
        private ByteAngle ToLocalHinge(Quaternion[] world, HumanoidBone bone, Vector3 axis)
        {
            int parent = BoneParent[(int)bone];
            return ByteAngle.FromLocalRotation(Quaternion.Inverse(world[parent]) * world[(int)bone], axis);
        }

        /// <summary>
        /// Called through PostSimulate for bodies registered on the server. It returns early on
        /// clients, which have no rigidbodies. It allocates a new array each call, unlike the
        /// visual scratch array.
        /// </summary>
        public override void SyncFromPhysics()
        {
            if (_boneRigidbodies == null) return;

            var world = new Quaternion[(int)HumanoidBone.Count];
            for (int i = 0; i < world.Length; i++)
                world[i] = _boneRigidbodies[i].rotation;

            // The root follows the hips rigidbody, converted into the physics manager's local
            // space.
            _rootPosition.Value = _physicsManager.ToLocal(_boneRigidbodies[0].position);
            SetWorldRotations(world);
        }

        protected override void VisualUpdate()
        {
            ComputeWorldRotations();

            // The core object sits at the interpolated root, and the hips bone is also moved to
            // its world equivalent because it is the bone that moves freely.
            CoreAddressable.GameObject.transform.localPosition = _rootPosition.InterpolatedValue;
            _boneTransforms[0].position = _physicsManager.ToWorld(_rootPosition.InterpolatedValue);
            
            // Every parent index is lower than its child's, so each parent is set before its
            // children. Setting a parent later would drag children that were already placed.
            for (int i = 0; i < _boneTransforms.Length; i++)
                _boneTransforms[i].rotation = _worldRotations[i];

            UpdateDespawnFlash(CoreAddressable.GameObject);
        }

        // Scratch – reused every VisualUpdate call to avoid allocations
        private void ComputeWorldRotations()
        {
            // Each slot multiplies the world rotation of the parent listed in BoneParent. The
            // hard-coded indices must stay in step with that table and with the hinge axis order.
            _worldRotations[0] = _hips.InterpolatedValue.ToQuaternion();
            _worldRotations[1] = _worldRotations[0] * _spine.InterpolatedValue.ToQuaternion();
            _worldRotations[2] = _worldRotations[1] * _head.InterpolatedValue.ToQuaternion();
            _worldRotations[3] = _worldRotations[1] * _leftUpperArm.InterpolatedValue.ToQuaternion();
            _worldRotations[4] = _worldRotations[3] * _leftLowerArm.InterpolatedValue.ToLocalRotation(_hingeAxes[0]);
            _worldRotations[5] = _worldRotations[1] * _rightUpperArm.InterpolatedValue.ToQuaternion();
            _worldRotations[6] = _worldRotations[5] * _rightLowerArm.InterpolatedValue.ToLocalRotation(_hingeAxes[1]);
            _worldRotations[7] = _worldRotations[0] * _leftUpperLeg.InterpolatedValue.ToQuaternion();
            _worldRotations[8] = _worldRotations[7] * _leftLowerLeg.InterpolatedValue.ToLocalRotation(_hingeAxes[2]);
            _worldRotations[9] = _worldRotations[0] * _rightUpperLeg.InterpolatedValue.ToQuaternion();
            _worldRotations[10] = _worldRotations[9] * _rightLowerLeg.InterpolatedValue.ToLocalRotation(_hingeAxes[3]);
        }

        protected override void DestroyBody()
        {
            CoreAddressable.Destroy();
            VisualAddressable.Destroy();
        }

        /// <summary>
        /// -1 marks Hips as the root. Every parent index is lower than its child's, and
        /// VisualUpdate's loop relies on that order.
        /// </summary>
        private static readonly int[] BoneParent = {
            -1,  // Hips
             0,  // Spine
             1,  // Head
             1,  // LeftUpperArm
             3,  // LeftLowerArm
             1,  // RightUpperArm
             5,  // RightLowerArm
             0,  // LeftUpperLeg
             7,  // LeftLowerLeg
             0,  // RightUpperLeg
             9,  // RightLowerLeg
        };

        /// <summary>
        /// Gives the Unity humanoid bone for each HumanoidBone slot, in the same order as
        /// BoneParent.
        /// </summary>
        private static readonly HumanBodyBones[] BoneMapping = {
            HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Head,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg,
        };
    }
}
