/*
 * Assembles a networked ragdoll from item parts held in slots: a head, a chain of torsos, and an
 * upper and lower capsule for each limb. On the server, Initialize fills the synced parts and pose
 * from a seed, BuildBody makes simulated rigid bodies and joints them, and SyncFromPhysics copies
 * their poses back into the synced fields. VisualUpdate rebuilds kinematic capsules whenever the
 * synced parts differ from what was last built, and places them from the interpolated pose.
 * Tearing off a limb drops its item and may burst its torso. A burst splits the torsos beyond it
 * into a new ragdoll spawned from a fresh seed.
 */
using LiteEntitySystem;
using LiteEntitySystem.Extensions;
using UnityEngine;

namespace Code.Shared.Climber
{
    /// <summary>A ragdoll assembled from whichever parts are attached, in up to six torsos with four
    /// limb sockets each. A struck limb tears off, and a torso left bare splits the body apart.</summary>
    public class ModularRagdollEntity : BaseRagdollEntity
    {
        /// <summary>
        /// Torso positions are stored in the physics manager's local space, as written through
        /// ToLocal, so every reader converts them back with ToWorld before placing anything in the
        /// scene.
        /// </summary>
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<Vector3> _torsoPosition0;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<Vector3> _torsoPosition1;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<Vector3> _torsoPosition2;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<Vector3> _torsoPosition3;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<Vector3> _torsoPosition4;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<Vector3> _torsoPosition5;

        /// <summary>
        /// Rotations travel compressed. SetTorsoPose and SetLimbPose compress each quaternion once,
        /// and Q expands it again on read.
        /// </summary>
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _torsoRotation0;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _torsoRotation1;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _torsoRotation2;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _torsoRotation3;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _torsoRotation4;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _torsoRotation5;

        /// <summary>
        /// The head carries only a rotation; its position is always derived from torso 0 through
        /// ModularCentipedePose.HeadPivot.
        /// </summary>
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _headRotation;

        /// <summary>
        /// Upper-limb rotations indexed by limb number, which BuildSegments and VisualUpdate obtain
        /// from ModularCentipedeBody.EffectorIndex(torso, socket).
        /// </summary>
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _upper0;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _upper1;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _upper2;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _upper3;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _upper4;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _upper5;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _upper6;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _upper7;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _upper8;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _upper9;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _upper10;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _upper11;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _upper12;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _upper13;

        /// <summary>
        /// Lower-limb rotations, paired one to one with the upper fields. SetLimbPose always writes
        /// both halves of a limb together.
        /// </summary>
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _lower0;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _lower1;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _lower2;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _lower3;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _lower4;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _lower5;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _lower6;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _lower7;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _lower8;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _lower9;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _lower10;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _lower11;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _lower12;
        [SyncVarFlags(SyncFlags.Interpolated)] private SyncVar<CompressedQuaternion> _lower13;

        /// <summary>
        /// MaxTorsos and MaxLimbs match the number of torso and limb sync fields. Indexes at or
        /// beyond them fall through to the default arm of the switches below.
        /// </summary>
        private const int MaxTorsos = 6;
        private const int MaxLimbs = 14;
        private const float ArmRadius = 0.09f;
        private const float LegRadius = 0.1f;
        private const float HeadRadius = 0.12f;
        private const float HeadHeight = 0.3f;
        /// <summary>
        /// Joint limits in degrees. The ball joint allows 60 of swing each way and 25 of twist. The
        /// hinge allows 8 of sideways swing and at most 140 of bend. Any bend at or below 5 counts
        /// as straight.
        /// </summary>
        private const float BallSwingDegrees = 60f;
        private const float BallTwistDegrees = 25f;
        private const float HingeSwingDegrees = 8f;
        private const float HingeBendDegrees = 140f;
        private const float StraightLimbDegrees = 5f;

        /// <summary>
        /// Layout holds the ModularRagdollLayout enum and _torsos the torso count, each narrowed to
        /// a byte for sync.
        /// </summary>
        private SyncVar<byte> _layout;
        private SyncVar<byte> _torsos;

        /// <summary>
        /// Set only by Initialize. The server build reads Parts and Velocity from it, and
        /// BackingStack falls back to its Stacks.
        /// </summary>
        private ModularRagdollSeed _seed;
        /// <summary>
        /// Server-side bookkeeping of which slots and torsos remain attached. It is created only in
        /// the server branch of BuildBody, so every method that calls it runs on the server.
        /// </summary>
        private ModularRagdollBody _body;
        private Transform _root;
        private Segment _head;
        private ModularRagdollRig _rig;

        // The part in every slot; an empty slot has nothing attached.
        private readonly SyncArray<ItemType> _parts = new(ModularCentipedeBody.SlotCount);

        // One per torso. A body is one head and several torsos.
        private readonly Segment[] _torso = new Segment[MaxTorsos];
        /// <summary>
        /// Null where a limb has no part or no torso to hang from. Several methods treat a non-null
        /// upper as meaning the lower exists too.
        /// </summary>
        private readonly Segment[] _upper = new Segment[MaxLimbs];
        private readonly Segment[] _lower = new Segment[MaxLimbs];

        // What the rendered pieces were built from. VisualUpdate rebuilds when the loadout moves.
        private readonly ItemType[] _built = new ItemType[ModularCentipedeBody.SlotCount];

        /// <summary>
        /// Nothing is built here. The body appears when the base class calls BuildBody.
        /// </summary>
        public ModularRagdollEntity(EntityParams entityParams) : base(entityParams)
        {
        }

        /// <summary>
        /// The byte written by Initialize, cast back to the enum.
        /// </summary>
        public ModularRagdollLayout Layout => (ModularRagdollLayout)_layout.Value;
        public int Torsos => _torsos.Value;
        public ItemType Part(int slot) => _parts[slot];
        /// <summary>
        /// Exposes the base class's physics manager, which converts between world space and the
        /// local space of the synced positions.
        /// </summary>
        public UnityPhysicsManager Phys => _physicsManager;

        /// <summary>
        /// Parent of every segment object, so destroying it takes them all with it.
        /// </summary>
        protected Transform Root => _root;

        // --- synced pose -------------------------------------------------------------------------

        private static Quaternion Q(CompressedQuaternion q) => q.ToQuaternion();

        /// <summary>
        /// Returns the synced value or its interpolated form, in local space. A torso index outside
        /// 0 to 5 yields Vector3.zero rather than throwing.
        /// </summary>
        public Vector3 TorsoPosition(int torso, bool interpolated) => torso switch
        {
            0 => interpolated ? _torsoPosition0.InterpolatedValue : _torsoPosition0.Value,
            1 => interpolated ? _torsoPosition1.InterpolatedValue : _torsoPosition1.Value,
            2 => interpolated ? _torsoPosition2.InterpolatedValue : _torsoPosition2.Value,
            3 => interpolated ? _torsoPosition3.InterpolatedValue : _torsoPosition3.Value,
            4 => interpolated ? _torsoPosition4.InterpolatedValue : _torsoPosition4.Value,
            5 => interpolated ? _torsoPosition5.InterpolatedValue : _torsoPosition5.Value,
            _ => Vector3.zero
        };

        /// <summary>
        /// Same selection as TorsoPosition, but an out-of-range torso yields Quaternion.identity.
        /// </summary>
        public Quaternion TorsoRotation(int torso, bool interpolated) => torso switch
        {
            0 => Q(interpolated ? _torsoRotation0.InterpolatedValue : _torsoRotation0.Value),
            1 => Q(interpolated ? _torsoRotation1.InterpolatedValue : _torsoRotation1.Value),
            2 => Q(interpolated ? _torsoRotation2.InterpolatedValue : _torsoRotation2.Value),
            3 => Q(interpolated ? _torsoRotation3.InterpolatedValue : _torsoRotation3.Value),
            4 => Q(interpolated ? _torsoRotation4.InterpolatedValue : _torsoRotation4.Value),
            5 => Q(interpolated ? _torsoRotation5.InterpolatedValue : _torsoRotation5.Value),
            _ => Quaternion.identity
        };

        public Quaternion HeadRotation(bool interpolated) =>
            Q(interpolated ? _headRotation.InterpolatedValue : _headRotation.Value);

        /// <summary>
        /// Limb indexes 0 to 13 map to the fourteen upper fields; anything else yields identity.
        /// </summary>
        public Quaternion UpperRotation(int limb, bool interpolated) => limb switch
        {
            0 => Q(interpolated ? _upper0.InterpolatedValue : _upper0.Value),
            1 => Q(interpolated ? _upper1.InterpolatedValue : _upper1.Value),
            2 => Q(interpolated ? _upper2.InterpolatedValue : _upper2.Value),
            3 => Q(interpolated ? _upper3.InterpolatedValue : _upper3.Value),
            4 => Q(interpolated ? _upper4.InterpolatedValue : _upper4.Value),
            5 => Q(interpolated ? _upper5.InterpolatedValue : _upper5.Value),
            6 => Q(interpolated ? _upper6.InterpolatedValue : _upper6.Value),
            7 => Q(interpolated ? _upper7.InterpolatedValue : _upper7.Value),
            8 => Q(interpolated ? _upper8.InterpolatedValue : _upper8.Value),
            9 => Q(interpolated ? _upper9.InterpolatedValue : _upper9.Value),
            10 => Q(interpolated ? _upper10.InterpolatedValue : _upper10.Value),
            11 => Q(interpolated ? _upper11.InterpolatedValue : _upper11.Value),
            12 => Q(interpolated ? _upper12.InterpolatedValue : _upper12.Value),
            13 => Q(interpolated ? _upper13.InterpolatedValue : _upper13.Value),
            _ => Quaternion.identity
        };

        /// <summary>
        /// Mirrors UpperRotation for the lower halves.
        /// </summary>
        public Quaternion LowerRotation(int limb, bool interpolated) => limb switch
        {
            0 => Q(interpolated ? _lower0.InterpolatedValue : _lower0.Value),
            1 => Q(interpolated ? _lower1.InterpolatedValue : _lower1.Value),
            2 => Q(interpolated ? _lower2.InterpolatedValue : _lower2.Value),
            3 => Q(interpolated ? _lower3.InterpolatedValue : _lower3.Value),
            4 => Q(interpolated ? _lower4.InterpolatedValue : _lower4.Value),
            5 => Q(interpolated ? _lower5.InterpolatedValue : _lower5.Value),
            6 => Q(interpolated ? _lower6.InterpolatedValue : _lower6.Value),
            7 => Q(interpolated ? _lower7.InterpolatedValue : _lower7.Value),
            8 => Q(interpolated ? _lower8.InterpolatedValue : _lower8.Value),
            9 => Q(interpolated ? _lower9.InterpolatedValue : _lower9.Value),
            10 => Q(interpolated ? _lower10.InterpolatedValue : _lower10.Value),
            11 => Q(interpolated ? _lower11.InterpolatedValue : _lower11.Value),
            12 => Q(interpolated ? _lower12.InterpolatedValue : _lower12.Value),
            13 => Q(interpolated ? _lower13.InterpolatedValue : _lower13.Value),
            _ => Quaternion.identity
        };

        /// <summary>
        /// Writes position and rotation of one torso together. An index outside 0 to 5 matches no
        /// case and is ignored without error.
        /// </summary>
        private void SetTorsoPose(int torso, Vector3 localPosition, Quaternion rotation)
        {
            CompressedQuaternion compressed = (CompressedQuaternion)rotation;
            switch (torso)
            {
                case 0: _torsoPosition0.Value = localPosition; _torsoRotation0.Value = compressed; break;
                case 1: _torsoPosition1.Value = localPosition; _torsoRotation1.Value = compressed; break;
                case 2: _torsoPosition2.Value = localPosition; _torsoRotation2.Value = compressed; break;
                case 3: _torsoPosition3.Value = localPosition; _torsoRotation3.Value = compressed; break;
                case 4: _torsoPosition4.Value = localPosition; _torsoRotation4.Value = compressed; break;
                case 5: _torsoPosition5.Value = localPosition; _torsoRotation5.Value = compressed; break;
            }
        }

        private void SetHeadRotation(Quaternion rotation) => _headRotation.Value = (CompressedQuaternion)rotation;

        /// <summary>
        /// Both halves of a limb are compressed before the switch. An out-of-range limb is ignored.
        /// </summary>
        private void SetLimbPose(int limb, Quaternion upper, Quaternion lower)
        {
            CompressedQuaternion up = (CompressedQuaternion)upper;
            CompressedQuaternion low = (CompressedQuaternion)lower;
            switch (limb)
            {
                case 0: _upper0.Value = up; _lower0.Value = low; break;
                case 1: _upper1.Value = up; _lower1.Value = low; break;
                case 2: _upper2.Value = up; _lower2.Value = low; break;
                case 3: _upper3.Value = up; _lower3.Value = low; break;
                case 4: _upper4.Value = up; _lower4.Value = low; break;
                case 5: _upper5.Value = up; _lower5.Value = low; break;
                case 6: _upper6.Value = up; _lower6.Value = low; break;
                case 7: _upper7.Value = up; _lower7.Value = low; break;
                case 8: _upper8.Value = up; _lower8.Value = low; break;
                case 9: _upper9.Value = up; _lower9.Value = low; break;
                case 10: _upper10.Value = up; _lower10.Value = low; break;
                case 11: _upper11.Value = up; _lower11.Value = low; break;
                case 12: _upper12.Value = up; _lower12.Value = low; break;
                case 13: _upper13.Value = up; _lower13.Value = low; break;
            }
        }

        /// <summary>Scales with the torsos the body holds, so each torso adds a full share of health.</summary>
        protected override ushort DefaultMaxHealth =>
            (ushort)(base.DefaultMaxHealth * Mathf.Max(1, Torsos));

        /// <summary>
        /// Copies a seed into the synced state on the server before the body is built. The seed is
        /// kept because the server branch of BuildBody reads it later. Parts are copied only where
        /// the seed has one, so empty seed slots leave _parts at its default. Only the first
        /// seed.Torsos poses are set, but all fourteen limb rotations are written whatever their
        /// state. The root position starts at torso 0's position, converted to local space.
        /// </summary>
        public void Initialize(ModularRagdollSeed seed)
        {
            _seed = seed;
            _layout.Value = (byte)seed.Layout;
            _torsos.Value = (byte)seed.Torsos;
            _gameType.Value = seed.Game;
            SetInventory(seed.Inventory);

            UnityPhysicsManager physics = EntityManager.GetSingleton<UnityPhysicsManager>();
            for (int i = 0; i < ModularCentipedeBody.SlotCount; i++)
                if (seed.Parts[i] != ItemType.Empty) _parts[i] = seed.Parts[i];
            // Every torso keeps its own pose.
            for (int t = 0; t < seed.Torsos; t++)
                SetTorsoPose(t, physics.ToLocal(seed.TorsoPosition[t]), seed.TorsoRotation[t]);
            SetHeadRotation(seed.HeadRotation);
            for (int limb = 0; limb < MaxLimbs; limb++)
                SetLimbPose(limb, seed.UpperRotation[limb], seed.LowerRotation[limb]);
            _rootPosition.Value = physics.ToLocal(seed.TorsoPosition[0]);
        }

        /// <summary>
        /// A centipede layout takes its limb lengths from ModularCentipedeBody, and any other
        /// layout from the shared part registry.
        /// </summary>
        public ClimberPartDefinition LimbDefinition(ItemType part) =>
            Layout == ModularRagdollLayout.Centipede
                ? ModularCentipedeBody.LimbDefinition(part)
                : ClimberPartRegistry.Get(part);

        /// <summary>Centipede parts are built larger than the standard ones.</summary>
        public float LimbScale =>
            Layout == ModularRagdollLayout.Centipede ? ModularCentipedeBody.LimbScale : 1f;

        /// <summary>
        /// Creates the root under the physics manager's root, then takes one of two paths. The
        /// server builds simulated segments and joints them. A client only creates a rig and leaves
        /// segment building to VisualUpdate.
        /// </summary>
        protected override void BuildBody()
        {
            _root = new GameObject("ModularRagdoll").transform;
            // Passing false keeps the new root's local transform, so it sits at the parent's
            // origin.
            _root.SetParent(_physicsManager.Root, false);
            // Hits and interaction find this entity on every peer.
            _root.gameObject.AddComponent<HurtboxLink>().Owner = this;
            _root.gameObject.AddComponent<InteractableLink>().Interactable = this;

            // The rigid bodies only ever move on the server; a connected client poses its own
            // meshes from the synced plan, so handing it the same bodies would simulate twice.
            if (EntityManager.IsServer)
            {
                // Built from the seed's parts rather than _parts, so the seed must already hold
                // the loadout.
                _body = new ModularRagdollBody(Layout, Torsos, _seed.Parts);
                BuildSegments(physics: true);
                JointSegments();
                // Every bone starts with the seed's velocity, so a ragdoll split off a moving body
                // keeps its first torso's momentum.
                foreach (Rigidbody body in _boneRigidbodies)
                    body.linearVelocity = _seed.Velocity;
                // Runs only after the joints exist, so an override can rely on a complete body.
                OnServerBodyBuilt();
            }
            else
            {
                _rig = new ModularRagdollRig(this, _root);
            }
        }

        /// <summary>
        /// _rig exists only on clients. Destroying the root also removes every segment object
        /// parented to it.
        /// </summary>
        protected override void DestroyBody()
        {
            _rig?.Destroy();
            if (_root != null) Object.Destroy(_root.gameObject);
        }

        /// <summary>
        /// Compares the snapshot from the last build with the synced parts, slot by slot. A single
        /// changed slot triggers a full rebuild.
        /// </summary>
        private bool ConfigChanged()
        {
            // Not built yet is not the same as matching zeros. Comparing against a blank array
            // decides the freshly built plan is the same as nothing, so every client would skip
            // the first build and only catch up on the next attachment change.
            if (!_builtOnce) return true;
            for (int i = 0; i < ModularCentipedeBody.SlotCount; i++)
                if (_built[i] != _parts[i]) return true;
            return false;
        }
        /// <summary>
        /// Set by BuildSegments and never cleared.
        /// </summary>
        private bool _builtOnce;

        /// <summary>
        /// Tears down every segment and rebuilds from _parts. The physics flag picks simulated or
        /// kinematic bodies, and picks raw pose values (server) or interpolated ones (visual
        /// build). The snapshot in _built is taken first, so ConfigChanged then reads as unchanged.
        /// Order matters: torsos come first, because the head and limbs are placed relative to the
        /// torso transforms just made.
        /// </summary>
        private void BuildSegments(bool physics)
        {
            _builtOnce = true;
            for (int i = 0; i < ModularCentipedeBody.SlotCount; i++) _built[i] = _parts[i];

            // Every array entry is destroyed and nulled, not just the ones about to be rebuilt, so
            // no stale segment survives a part change.
            for (int t = 0; t < MaxTorsos; t++) DestroySegment(ref _torso[t]);
            DestroySegment(ref _head);
            for (int limb = 0; limb < MaxLimbs; limb++)
            {
                DestroySegment(ref _upper[limb]);
                DestroySegment(ref _lower[limb]);
            }

            // All capsules go on the Ragdoll layer.
            int layer = LayerMask.NameToLayer("Ragdoll");
            for (int t = 0; t < Torsos; t++)
            {
                // A torso whose own slot is empty gets no segment. Its limbs are then skipped too,
                // because the limb loop checks _torso[torso].
                if (_parts[ModularCentipedeBody.TorsoSlot(t)] == ItemType.Empty) continue;
                // Each torso is a capsule of the registry's torso radius, 0.72 tall, centred on
                // its transform.
                _torso[t] = MakeSegment($"Torso{t}", ModularCentipedeBody.TorsoSlot(t), layer, physics,
                    _physicsManager.ToWorld(TorsoPosition(t, !physics)), TorsoRotation(t, !physics),
                    ClimberPartRegistry.TorsoRadius, 0.72f, Vector3.zero, mass: ClimberPartRegistry.TorsoMass);
            }

            // The head needs both its own part in slot 0 and torso 0. Without torso 0 there is no
            // pivot to place it from.
            if (_parts[0] != ItemType.Empty && _torso[0] != null)
                _head = MakeSegment("Head", 0, layer, physics,
                    ModularCentipedePose.HeadPivot(_torso[0].Transform.position, _torso[0].Transform.rotation),
                    HeadRotation(!physics), HeadRadius, HeadHeight, Vector3.zero, mass: ClimberPartRegistry.HeadMass);

            for (int torso = 0; torso < Torsos; torso++)
            {
                if (_torso[torso] == null) continue;
                for (int socket = 0; socket < ModularCentipedeBody.SocketsPerTorso; socket++)
                {
                    // Sockets that SocketActive rejects for this torso count are skipped even when
                    // a part sits in their slot.
                    if (!ModularCentipedeBody.SocketActive(torso, socket, Torsos)) continue;
                    int slot = ModularCentipedeBody.SocketSlot(torso, socket);
                    ItemType part = _parts[slot];
                    if (part == ItemType.Empty) continue;

                    // The limb number used to index _upper, _lower and the limb sync fields.
                    int limb = ModularCentipedeBody.EffectorIndex(torso, socket);
                    ClimberPartDefinition definition = LimbDefinition(part);
                    // Legs stay chunkier than arms.
                    bool arm = !ModularCentipedeBody.IsHip(socket);
                    float radius = arm ? ArmRadius : LegRadius;
                    // Limbs weigh well below the torso, legs a little more than arms.
                    float extremityMass = (arm ? ClimberPartRegistry.ArmMass : ClimberPartRegistry.LegMass) * 0.5f;
                    // The shoulder or hip joint point is computed from the freshly placed torso
                    // transform, so it matches the pose just applied.
                    Vector3 joint = ModularCentipedePose.SocketWorld(_torso[torso].Transform.position,
                        _torso[torso].Transform.rotation, socket);
                    Quaternion upper = UpperRotation(limb, !physics);
                    Quaternion lower = LowerRotation(limb, !physics);
                    // Each capsule hangs down from its joint.
                    _upper[limb] = MakeSegment($"Limb{limb}Upper", slot, layer, physics, joint, upper,
                        radius, definition.UpperLength + radius,
                        new Vector3(0f, -definition.UpperLength / 2f, 0f), extremityMass);
                    // The lower half starts where the upper ends: the joint plus the upper's
                    // rotated down direction times UpperLength.
                    _lower[limb] = MakeSegment($"Limb{limb}Lower", slot, layer, physics,
                        joint + upper * Vector3.down * definition.UpperLength, lower,
                        radius, definition.LowerLength + radius,
                        new Vector3(0f, -definition.LowerLength / 2f, 0f), extremityMass);
                }
            }
            // The bone list is rebuilt last, once every segment for this layout exists.
            RefreshBones();
        }

        /// <summary>
        /// Every segment is one GameObject under _root carrying a capsule and a rigidbody. When
        /// physics is false the body is kinematic, so client copies follow the pose without
        /// simulating, yet still give colliders for hits.
        /// </summary>
        private Segment MakeSegment(string name, int slot, int layer, bool physics, Vector3 position,
            Quaternion rotation, float radius, float height, Vector3 center, float mass)
        {
            GameObject gameObject = new GameObject(name);
            gameObject.layer = layer;
            gameObject.transform.SetParent(_root, false);
            gameObject.transform.SetPositionAndRotation(position, rotation);

            CapsuleCollider capsule = gameObject.AddComponent<CapsuleCollider>();
            capsule.radius = radius;
            capsule.height = height;
            capsule.center = center;

            Rigidbody body = gameObject.AddComponent<Rigidbody>();
            body.mass = mass;
            // A fixed angular damping on every segment slows spinning limbs.
            body.angularDamping = 0.5f;
            body.isKinematic = !physics;

            return new Segment { Slot = slot, Transform = gameObject.transform, Body = body };
        }

        /// <summary>
        /// Takes a ref so the caller's array entry or field is cleared too. A null segment, or one
        /// whose object is already gone, is just nulled.
        /// </summary>
        private static void DestroySegment(ref Segment segment)
        {
            if (segment != null && segment.Transform != null) Object.Destroy(segment.Transform.gameObject);
            segment = null;
        }

        /// <summary>Rebuilds the bone-body list from the segments that still exist.</summary>
        private void RefreshBones()
        {
            int count = 0;
            foreach (Segment segment in AllSegments())
                if (segment != null) count++;
            _boneRigidbodies = new Rigidbody[count];
            int i = 0;
            foreach (Segment segment in AllSegments())
                if (segment != null) _boneRigidbodies[i++] = segment.Body;
        }

        /// <summary>
        /// Yields every slot, empty ones included, in a fixed order: six torsos, then the head,
        /// then an upper and lower pair per limb. Callers must skip nulls.
        /// </summary>
        private System.Collections.Generic.IEnumerable<Segment> AllSegments()
        {
            for (int t = 0; t < MaxTorsos; t++) yield return _torso[t];
            yield return _head;
            for (int limb = 0; limb < MaxLimbs; limb++)
            {
                yield return _upper[limb];
                yield return _lower[limb];
            }
        }

        /// <summary>
        /// Linear search over all segments by reference.
        /// </summary>
        private Segment SegmentOf(Rigidbody body)
        {
            foreach (Segment segment in AllSegments())
                if (segment != null && segment.Body == body) return segment;
            return null;
        }

        /// <summary>
        /// Matches on the collider's own transform, which works because each capsule sits on its
        /// segment's GameObject. A collider on any other object returns null.
        /// </summary>
        private Segment SegmentOf(Collider collider)
        {
            if (collider == null) return null;
            foreach (Segment segment in AllSegments())
                if (segment != null && segment.Transform == collider.transform) return segment;
            return null;
        }

        /// <summary>
        /// Looks a segment up by slot through the packed part byte, so it follows the same decoding
        /// as SegmentOf(byte).
        /// </summary>
        protected Transform SegmentTransform(int slot, bool lower) => SegmentOf(Handle(slot, lower))?.Transform;
        protected Rigidbody SegmentBody(int slot, bool lower) => SegmentOf(Handle(slot, lower))?.Body;

        /// <summary>Packs a slot and the half of its limb into one part byte: slot*2, plus one for
        /// the lower half.</summary>
        protected static byte Handle(int slot, bool lower) => (byte)(slot * 2 + (lower ? 1 : 0));

        /// <summary>
        /// Decodes a part byte: slot is part / 2 and the low bit selects the half. Slot 0 is the
        /// head, and torso slots index _torso by slot minus one. The bounds check returns null for
        /// other slots under 1 + MaxTorsos and for anything past the slot count. The half bit is
        /// ignored for the head and torsos.
        /// </summary>
        private Segment SegmentOf(byte part)
        {
            int slot = part / 2;
            bool lower = (part & 1) == 1;
            if (slot == 0) return _head;
            if (ModularRagdollBody.IsTorso(slot)) return _torso[slot - 1];
            if (slot < 1 + MaxTorsos || slot >= ModularCentipedeBody.SlotCount) return null;
            int limb = ModularCentipedeBody.EffectorIndex(ModularCentipedeBody.SocketTorso(slot), ModularCentipedeBody.SocketIndex(slot));
            return lower ? _lower[limb] : _upper[limb];
        }

        /// <summary>
        /// Maps a hit collider back to its part byte. A segment counts as lower only if it is found
        /// in _lower. When nothing matches, part is 0 and torso is false, but the false return is
        /// what callers must check.
        /// </summary>
        public override bool TryResolvePart(Collider collider, out byte part, out bool torso)
        {
            Segment segment = SegmentOf(collider);
            part = 0;
            torso = false;
            if (segment == null) return false;
            bool lower = false;
            for (int limb = 0; limb < MaxLimbs; limb++)
                if (_lower[limb] == segment) lower = true;
            part = Handle(segment.Slot, lower);
            torso = ModularRagdollBody.IsTorso(segment.Slot);
            return true;
        }

        /// <summary>
        /// Checks the synced parts rather than the segments, so it also works where no segment
        /// exists. A slot past SlotCount is reported as detached instead of indexing out of range.
        /// </summary>
        public override bool PartAttached(byte part)
        {
            int slot = part / 2;
            return slot < ModularCentipedeBody.SlotCount && _parts[slot] != ItemType.Empty;
        }

        public override Transform PartTransform(byte part) => SegmentOf(part)?.Transform;
        protected override Rigidbody PartBody(byte part) => SegmentOf(part)?.Body;

        /// <summary>Every part slot can be an appendage.</summary>
        protected override int AppendageCount => ModularCentipedeBody.SlotCount;

        /// <summary>
        /// Torso slots return -1, so torsos are never torn like appendages. They leave only through
        /// BurstTorso.
        /// </summary>
        protected override int AppendageOf(byte part)
        {
            int slot = part / 2;
            return slot < ModularCentipedeBody.SlotCount && !ModularRagdollBody.IsTorso(slot) ? slot : -1;
        }

        /// <summary>
        /// Routed straight to DetachAppendage, which runs on the server because it uses _body.
        /// </summary>
        protected override void TearAppendage(int appendage) => DetachAppendage(appendage);

        /// <summary>Whether a torso left with nothing attached bursts off the body.</summary>
        protected virtual bool CanBurst => true;

        /// <summary>Called on the server once the bodies and joints exist.</summary>
        protected virtual void OnServerBodyBuilt()
        {
        }

        /// <summary>
        /// Called after the torn segment is destroyed and the bone list refreshed, but before the
        /// torso is checked for bursting.
        /// </summary>
        protected virtual void OnAppendageDetached(int slot)
        {
        }

        /// <summary>Posed-limb length and hand contact. Here limbs never stretch and no hand lies
        /// flat.</summary>
        public virtual float LimbStretch(int limb, bool interpolated) => 1f;
        /// <summary>
        /// Base behaviour reports no flat contact and an up normal.
        /// </summary>
        public virtual bool HandLiesFlat(int limb, Vector3 wristWorld, out Vector3 normal)
        {
            normal = Vector3.up;
            return false;
        }

        /// <summary>
        /// Drops every joint on both halves and joints the limb again against the given torso's
        /// current transform. It assumes the lower half exists whenever the upper does.
        /// </summary>
        protected void RejointLimb(int torso, int limb)
        {
            if (_upper[limb] == null) return;
            foreach (Joint joint in _upper[limb].Transform.GetComponents<Joint>()) Object.Destroy(joint);
            foreach (Joint joint in _lower[limb].Transform.GetComponents<Joint>()) Object.Destroy(joint);
            JointLimb(torso, limb);
        }

        // --- articulation ------------------------------------------------------------------------

        private void JointSegments()
        {
            // Starts at 1 so each torso links to the one before it. A gap where either torso is
            // missing leaves the chain cut at that point.
            for (int torso = 1; torso < Torsos; torso++)
            {
                if (_torso[torso] == null || _torso[torso - 1] == null) continue;
                // Joined at the midpoint of the two.
                Vector3 anchor = (_torso[torso].Transform.position + _torso[torso - 1].Transform.position) * 0.5f;
                Ball(_torso[torso], _torso[torso - 1], anchor);
            }
            // The head anchors at its own position, the pivot it was placed on, against torso 0.
            // BuildSegments only makes a head when torso 0 exists.
            if (_head != null) Ball(_head, _torso[0], _head.Transform.position);

            // Only sockets that are active for the current torso count get joints, matching the
            // sockets BuildSegments filled.
            for (int torso = 0; torso < Torsos; torso++)
                if (_torso[torso] != null)
                    for (int socket = 0; socket < ModularCentipedeBody.SocketsPerTorso; socket++)
                        if (ModularCentipedeBody.SocketActive(torso, socket, Torsos))
                            JointLimb(torso, ModularCentipedeBody.EffectorIndex(torso, socket));
        }

        /// <summary>
        /// The shoulder or hip is a ball joint on the torso at the upper capsule's origin, and the
        /// elbow or knee a hinge on the upper half. The torso's right vector is the hinge axis
        /// fallback when the limb is straight.
        /// </summary>
        private void JointLimb(int torso, int limb)
        {
            if (_upper[limb] == null) return;
            Ball(_upper[limb], _torso[torso], _upper[limb].Transform.position);
            Hinge(_lower[limb], _upper[limb], _torso[torso].Transform.right);
        }

        /// <summary>A loose cone joint for the torso links, the neck, shoulders and hips.</summary>
        private static void Ball(Segment child, Segment parent, Vector3 anchor)
        {
            // The anchor arrives in world space and is converted into the child's local space. The
            // axes are fixed in local space: twist about local right and swing about local
            // forward. Projection is enabled to keep the joint from drifting apart.
            CharacterJoint joint = child.Transform.gameObject.AddComponent<CharacterJoint>();
            joint.connectedBody = parent.Body;
            joint.anchor = child.Transform.InverseTransformPoint(anchor);
            joint.axis = Vector3.right;
            joint.swingAxis = Vector3.forward;
            joint.lowTwistLimit = new SoftJointLimit { limit = -BallTwistDegrees };
            joint.highTwistLimit = new SoftJointLimit { limit = BallTwistDegrees };
            joint.swing1Limit = new SoftJointLimit { limit = BallSwingDegrees };
            joint.swing2Limit = new SoftJointLimit { limit = BallSwingDegrees };
            joint.enableProjection = true;
        }

        /// <summary>An elbow or a knee. A CharacterJoint twists about its axis, so the axis is aimed
        /// across the plane the lower limb actually bends in.</summary>
        private static void Hinge(Segment child, Segment parent, Vector3 fallbackAxis)
        {
            // Bend is measured between the two halves' down directions as posed at build time. The
            // limits below are set relative to that starting bend.
            Vector3 parentDown = parent.Transform.rotation * Vector3.down;
            Vector3 childDown = child.Transform.rotation * Vector3.down;
            float bend = Vector3.Angle(parentDown, childDown);

            // Parallel forearms have no bend plane of their own, so fall back to the shoulder's.
            Vector3 axis = bend > StraightLimbDegrees
                ? Vector3.Cross(parentDown, childDown).normalized
                : Vector3.ProjectOnPlane(fallbackAxis, parentDown).normalized;

            CharacterJoint joint = child.Transform.gameObject.AddComponent<CharacterJoint>();
            joint.connectedBody = parent.Body;
            // The anchor is the child's own origin, which is the elbow or knee, because the lower
            // capsule hangs from it.
            joint.anchor = child.Transform.InverseTransformPoint(child.Transform.position);
            joint.axis = child.Transform.InverseTransformDirection(axis);
            // The swing axis is perpendicular to both the bend axis and the forearm, so the small
            // swing limit covers sideways wobble.
            joint.swingAxis = child.Transform.InverseTransformDirection(
                Vector3.Cross(axis, childDown).normalized);

            // A bend one way may be deep; backwards it must stop at straight.
            joint.lowTwistLimit = new SoftJointLimit { limit = -Mathf.Min(bend + StraightLimbDegrees, HingeBendDegrees) };
            joint.highTwistLimit = new SoftJointLimit { limit = Mathf.Max(0f, HingeBendDegrees - bend) };
            joint.swing1Limit = new SoftJointLimit { limit = HingeSwingDegrees };
            joint.swing2Limit = new SoftJointLimit { limit = HingeSwingDegrees };
            joint.enableProjection = true;
        }

        /// <summary>
        /// Copies the simulated bodies into the synced fields, converting torso positions to local
        /// space. It does nothing before the body exists, since _boneRigidbodies is then null.
        /// Missing torsos and limbs are skipped and keep their last synced values.
        /// </summary>
        public override void SyncFromPhysics()
        {
            if (_boneRigidbodies == null) return;
            // Each torso writes its own pose; the first one present also sets the root.
            bool rootSet = false;
            for (int t = 0; t < Torsos; t++)
            {
                if (_torso[t] == null) continue;
                Vector3 local = _physicsManager.ToLocal(_torso[t].Body.position);
                SetTorsoPose(t, local, _torso[t].Body.rotation);
                // If torso 0 has burst, the next surviving torso sets the root.
                if (!rootSet) { _rootPosition.Value = local; rootSet = true; }
            }
            if (_head != null) SetHeadRotation(_head.Body.rotation);
            for (int limb = 0; limb < MaxLimbs; limb++)
                if (_upper[limb] != null)
                    SetLimbPose(limb, _upper[limb].Body.rotation, _lower[limb].Body.rotation);
        }

        /// <summary>Tears the head or a limb off: its part drops where the piece was, moving as it
        /// moved, and a torso left bare bursts.</summary>
        private void DetachAppendage(int slot)
        {
            // For the head, the field is cleared and the segment is kept in a local. For a limb,
            // the upper half is kept the same way while the lower half is destroyed at once, so
            // only one item drops per limb.
            Segment segment;
            if (slot == 0)
            {
                segment = _head;
                _head = null;
            }
            else
            {
                int limb = ModularCentipedeBody.EffectorIndex(ModularCentipedeBody.SocketTorso(slot), ModularCentipedeBody.SocketIndex(slot));
                segment = _upper[limb];
                _upper[limb] = null;
                DestroySegment(ref _lower[limb]);
            }

            // Position and velocity are read before the segment is destroyed. BackingStack is
            // called before ReleaseSlot, because ReleaseSlot clears both the inventory slot and
            // _parts that BackingStack reads.
            if (segment != null)
            {
                DropPart(BackingStack(slot), segment.Body.position, segment.Body.linearVelocity);
                Bleed(segment.Body.position, segment.Body.linearVelocity, 1.5f);
            }
            // Clearing the synced part makes ConfigChanged trigger a rebuild wherever VisualUpdate
            // runs.
            ReleaseSlot(slot);
            _body.Detach(slot);
            DestroySegment(ref segment);
            RefreshBones();
            OnAppendageDetached(slot);

            // Only after the detach is recorded can the owning torso be tested for being bare.
            int torso = _body.TorsoOf(slot);
            if (CanBurst && _body.TorsoBare(torso)) BurstTorso(torso);
        }

        /// <summary>What to spill back. A saved loadout keeps every piece's own condition; a fresh
        /// spawn backs each a pristine one.</summary>
        private ItemStack BackingStack(int slot)
        {
            // Picks in order: the mapped inventory stack if present and non-empty, then the seed's
            // stack for this slot, then a fresh single item of the slot's part. A slot with no
            // part yields a stack of Empty, which DropPart then skips.
            int inventorySlot = _body.InventorySlotOf(slot);
            if (inventorySlot >= 0 && TryGetInventory(out InventoryEntity storage) &&
                inventorySlot < storage.SlotCount)
            {
                ItemStack stored = storage.GetSlot(inventorySlot);
                if (!stored.IsEmpty) return stored;
            }
            if (!_seed.Stacks[slot].IsEmpty) return _seed.Stacks[slot];
            return new ItemStack(_parts[slot], 1);
        }

        /// <summary>A torso with nothing left attached: its part drops, it is cut loose, and every
        /// torso beyond it splits off as a ragdoll of its own.</summary>
        private void BurstTorso(int torso)
        {
            // The torso is also cleared before the joint sweep below. That sweep runs over
            // AllSegments and so never meets the burst torso itself.
            Segment burst = _torso[torso];
            // Claimed first, so nothing below reads this torso as still attached.
            _torso[torso] = null;
            // With no segment, the slot is still released and the torso removed. The entity goes
            // if no torso is left, but nothing drops and nothing splits off.
            if (burst == null)
            {
                ReleaseSlot(ModularCentipedeBody.TorsoSlot(torso));
                _body.RemoveTorso(torso);
                if (!_body.AnyTorsoAttached()) Destroy();
                return;
            }

            // The torso's up vector is a unit vector. The part drops 0.2 along it and is flung one
            // unit per second that way on top of the torso's own velocity.
            Vector3 velocity = burst.Transform.up;
            // The root moves to the burst point, so the hurt sound below plays there.
            _rootPosition.Value = _physicsManager.ToLocal(burst.Body.position);
            DropPart(BackingStack(ModularCentipedeBody.TorsoSlot(torso)),
                burst.Body.position + velocity * 0.2f, burst.Body.linearVelocity + velocity);
            Bleed(burst.Body.position, Vector3.zero, 1.5f);

            // Released after the drop, since BackingStack reads the inventory slot this clears.
            ReleaseSlot(ModularCentipedeBody.TorsoSlot(torso));
            _body.RemoveTorso(torso);

            // Cut every joint that still runs to the torso that just went, so nothing stays
            // bodily tied to it.
            foreach (Segment segment in AllSegments())
            {
                // Joints from the neighbouring torso, the head or limbs that connect to the burst
                // body are destroyed, leaving no joint pointing at a body about to be destroyed.
                if (segment == null) continue;
                foreach (Joint joint in segment.Transform.GetComponents<Joint>())
                    if (joint.connectedBody == burst.Body) Object.Destroy(joint);
            }
            DestroySegment(ref burst);
            // Torsos after the burst one leave as a new ragdoll. Torsos before it stay with this
            // entity.
            SplitOff(torso + 1);
            RefreshBones();
            PlayHurtSound(_rootPosition.Value);

            // Inventory slots whose parts are no longer attached spill out.
            if (TryGetInventory(out InventoryEntity storage))
                for (int inventorySlot = 0; inventorySlot < storage.SlotCount; inventorySlot++)
                    if (!_body.InventorySlotAttached(inventorySlot)) SpillSlot(storage, inventorySlot);

            // When no torso remains attached, the whole entity is destroyed.
            if (!_body.AnyTorsoAttached()) Destroy();
        }

        /// <summary>Every torso from first on leaves as a new ragdoll, taking its parts and poses
        /// along; the rest keeps a health cap for the torsos still attached.</summary>
        private void SplitOff(int first)
        {
            // Count runs to the last surviving torso, gaps included. For example, with first 2,
            // five torsos, and torsos 2 and 4 present, count is 3: a missing torso 3 keeps its
            // slot in the new body with a default pose.
            int count = 0;
            for (int t = first; t < Torsos; t++) if (_torso[t] != null) count = t - first + 1;

            // The new body keeps this layout and game type. Its torsos are renumbered from zero.
            ModularRagdollSeed seed = new ModularRagdollSeed { Layout = Layout, Torsos = count, Game = _gameType.Value };
            for (int t = first; t < first + count; t++)
            {
                int to = t - first;
                Segment segment = _torso[t];
                if (segment != null)
                {
                    // Only the new first torso passes on its velocity, which the new BuildBody
                    // then gives to every bone.
                    seed.TorsoPosition[to] = segment.Body.position;
                    seed.TorsoRotation[to] = segment.Body.rotation;
                    if (to == 0) seed.Velocity = segment.Body.linearVelocity;
                }
                // Parts move even for a torso without a segment, so a gap keeps its item in the
                // new seed.
                MoveSlot(ModularCentipedeBody.TorsoSlot(t), ModularCentipedeBody.TorsoSlot(to), seed);
                for (int socket = 0; socket < ModularCentipedeBody.SocketsPerTorso; socket++)
                {
                    int fromLimb = ModularCentipedeBody.EffectorIndex(t, socket);
                    int toLimb = ModularCentipedeBody.EffectorIndex(to, socket);
                    if (_upper[fromLimb] != null)
                    {
                        // Poses are read before the segments are destroyed just below.
                        seed.UpperRotation[toLimb] = _upper[fromLimb].Body.rotation;
                        seed.LowerRotation[toLimb] = _lower[fromLimb].Body.rotation;
                    }
                    MoveSlot(ModularCentipedeBody.SocketSlot(t, socket), ModularCentipedeBody.SocketSlot(to, socket), seed);
                    // Segments are destroyed whether or not a part moved, so no limb of a
                    // departing torso stays behind.
                    DestroySegment(ref _upper[fromLimb]);
                    DestroySegment(ref _lower[fromLimb]);
                }
                DestroySegment(ref _torso[t]);
                _body.RemoveTorso(t);
            }
            // The health cap counts torsos still attached on this body. For example, with three
            // left it is three times the base default, and it never falls below one share.
            int remaining = 0;
            for (int t = 0; t < Torsos; t++) if (_body.TorsoAttached(t)) remaining++;
            _health.SetMaxHealth((ushort)(base.DefaultMaxHealth * Mathf.Max(1, remaining)));
            // The new entity is created only when at least one torso left, and Initialize fills it
            // from the seed.
            if (count > 0) ServerManager.AddEntity<ModularRagdollEntity>(r => r.Initialize(seed));
        }

        /// <summary>
        /// An empty slot moves nothing. Otherwise the backing stack is captured before ReleaseSlot
        /// clears it, and the part leaves this body.
        /// </summary>
        private void MoveSlot(int from, int to, ModularRagdollSeed seed)
        {
            if (_parts[from] == ItemType.Empty) return;
            seed.Parts[to] = _parts[from];
            seed.Stacks[to] = BackingStack(from);
            ReleaseSlot(from);
            _body.Detach(from);
        }

        /// <summary>
        /// The mapped inventory slot is emptied only if it exists and is in range. The synced part
        /// is cleared in every case.
        /// </summary>
        private void ReleaseSlot(int slot)
        {
            int inventorySlot = _body.InventorySlotOf(slot);
            if (inventorySlot >= 0 && TryGetInventory(out InventoryEntity storage) &&
                inventorySlot < storage.SlotCount)
                storage.SetSlot(inventorySlot, default);
            _parts[slot] = ItemType.Empty;
        }

        /// <summary>
        /// An empty stack drops nothing. The drop entity receives its position in local space.
        /// </summary>
        private void DropPart(ItemStack part, Vector3 worldPosition, Vector3 velocity)
        {
            if (part.IsEmpty) return;
            Vector3 local = _physicsManager.ToLocal(worldPosition);
            ServerManager.AddEntity<DroppedItemEntity>(e => e.Initialize(local, part, velocity));
        }
        // --- visuals -----------------------------------------------------------------------------

        protected override void VisualUpdate()
        {
            // Nothing is drawn until BuildBody has made the root.
            if (_root == null) return;
            // The first call always rebuilds, because _builtOnce starts false. Later calls rebuild
            // only when a slot changed.
            if (ConfigChanged()) BuildSegments(physics: false);

            // Each torso reads its own streamed pose.
            for (int t = 0; t < Torsos; t++)
                if (_torso[t] != null)
                    _torso[t].Transform.SetPositionAndRotation(
                        _physicsManager.ToWorld(TorsoPosition(t, interpolated: true)),
                        TorsoRotation(t, interpolated: true));

            // The head follows torso 0's current transform rather than a synced position.
            if (_head != null && _torso[0] != null)
                _head.Transform.SetPositionAndRotation(
                    ModularCentipedePose.HeadPivot(_torso[0].Transform.position,
                        _torso[0].Transform.rotation),
                    HeadRotation(interpolated: true));

            // Limbs are placed from the torso transforms set just above, so both must run in this
            // order for the limbs to match this frame's torsos.
            for (int torso = 0; torso < Torsos; torso++)
            {
                if (_torso[torso] == null) continue;
                for (int socket = 0; socket < ModularCentipedeBody.SocketsPerTorso; socket++)
                {
                    int limb = ModularCentipedeBody.EffectorIndex(torso, socket);
                    if (_upper[limb] == null) continue;
                    // Each limb reads its own part's lengths.
                    ClimberPartDefinition definition = LimbDefinition(_parts[ModularCentipedeBody.SocketSlot(torso, socket)]);
                    // The lower half is placed at the upper's end using that limb's part length,
                    // the same rule BuildSegments uses.
                    Vector3 joint = ModularCentipedePose.SocketWorld(_torso[torso].Transform.position,
                        _torso[torso].Transform.rotation, socket);
                    Quaternion upper = UpperRotation(limb, interpolated: true);
                    _upper[limb].Transform.SetPositionAndRotation(joint, upper);
                    _lower[limb].Transform.SetPositionAndRotation(
                        joint + upper * Vector3.down * definition.UpperLength,
                        LowerRotation(limb, interpolated: true));
                }
            }
            // The rig exists only where BuildBody took the client branch, and poses after every
            // segment is in place.
            _rig?.Pose();
            // The despawn flash runs only while lifetime remains above zero.
            if (RemainingLifetime > 0f) UpdateDespawnFlash(_root.gameObject);
        }

        /// <summary>
        /// Ties a built capsule to the slot it came from. Slot is what TryResolvePart packs into
        /// the part byte.
        /// </summary>
        private sealed class Segment
        {
            public int Slot;
            public Transform Transform;
            public Rigidbody Body;
        }
    }
}
