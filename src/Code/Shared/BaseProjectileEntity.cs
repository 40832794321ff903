/*
 * Simulates a networked projectile that moves under drag and optional gravity. Each tick it casts
 * along its movement to find what it hits, damages a hurtbox or marks a surface, then lingers
 * briefly before it is destroyed. Position and velocity are synced. Every instance registers with
 * ProjectileLagCompensationBatcher on construction. On the server the batcher drives
 * DoProjectileUpdate, and Update only counts down the linger time. On the client, Update runs
 * flight only for locally controlled instances. A portal crossing cuts off hits past the portal
 * plane, raises ServerProjectileCrossed on the server, and hands the trail to ProjectileTrailRelay
 * on the client.
 */
using System;
using System.Collections.Generic;
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Start state passed to BaseProjectileEntity.Init. The direction is scaled by the projectile's
    /// InitialSpeed, so a unit vector gives exactly that speed.
    /// </summary>
    public struct ProjectileInitParams
    {
        public Vector3 startPosition;
        public Vector3 direction;
        public EntitySharedReference ownerEntityRef;

        public ProjectileInitParams(Vector3 startPosition, Vector3 direction, EntitySharedReference ownerEntityRef)
        {
            this.startPosition = startPosition;
            this.direction = direction;
            this.ownerEntityRef = ownerEntityRef;
        }

        public void Init(BaseProjectileEntity e)
        {
            e.Init(this);
        }
    }

    [EntityFlags(EntityFlags.UpdateOnClient | EntityFlags.Updateable)]
    public abstract class BaseProjectileEntity : GamePredictableEntityLogic, ISyncedPosition, IHasGameType
    {
        public abstract GameType Game { get; }

        public const float DefaultDragPerSecond = 0.08f;

        protected virtual AddressableName AssetName => AddressableName.Koth__Projectiles__Bullet;

        protected virtual float LifespanSeconds => 10f;

        protected virtual float LingerTimeSeconds => 1f;

        protected virtual bool IsGravityAffected => true;

        protected virtual float GravityConstant => GameGeneral.GRAVITY_ACCELERATION;

        protected virtual float InitialSpeed => 50f;

        protected virtual float DragPerSecond => DefaultDragPerSecond;

        /// <summary>
        /// Damage equals the current speed, truncated to ushort in ProcessHits. A hit at speed 47.6
        /// deals 47, so drag and gravity lower the damage over the flight.
        /// </summary>
        protected virtual float Damage => _velocity.Value.magnitude;

        protected virtual DamageType DamageType => DamageType.Normal;

        public virtual bool IsMelee => false;

        protected virtual SoundEffect OnImpactSoundEffect => SoundEffect.None;

        protected virtual SoundEffect OnHurtboxSoundEffect => SoundEffect.None;

        protected virtual SurfaceMark ImpactMark => SurfaceMark.None;

        /// <summary>
        /// Zero selects a thin raycast in DoProjectileUpdate; any positive value sweeps a sphere of
        /// this radius instead.
        /// </summary>
        protected virtual float Radius => 0f;

        protected virtual bool HasVisual => true;

        // Excludes the CharacterController and Portal layers.
        protected virtual int HitMask => DefaultHitMask;

        public AddressableGameObject Visual { get; private set; } = new AddressableGameObject();

        [SyncVarFlags(SyncFlags.Interpolated)]
        protected SyncVar<Vector3> _position;

        [SyncVarFlags(SyncFlags.Interpolated)]
        protected SyncVar<Vector3> _velocity;

        /// <summary>
        /// _hasHit is synced, so every peer stops moving the projectile and switches to the linger
        /// countdown. _remainingLifetime is not synced and serves first as the flight lifetime,
        /// then as the linger time.
        /// </summary>
        private SyncVar<bool> _hasHit;
        protected float _remainingLifetime;
        private SyncVar<EntitySharedReference> _ownerEntityRef;

        public ushort ShooterId => _ownerEntityRef.Value.Id;
        public bool HasHit => _hasHit.Value;

        private UnityPhysicsManager _unityPhys;
        private ProjectileLagCompensationBatcher _lagCompensationBatcher;
        private Vector3 _lastVisualPosition;
        private bool _adoptedVisual;

        /// <summary>
        /// Raised on the server when a tick's movement crosses an active portal, passing the
        /// earliest portal crossed.
        /// </summary>
        public static Action<BaseProjectileEntity, PortalEntity> ServerProjectileCrossed;

        public BaseProjectileEntity(EntityParams entityParams) : base(entityParams)
        {
        }

        public Vector3 Position
        {
            get => _position.Value;
            set => _position.Value = value;
        }

        public Vector3 InterpolatedPosition => _position.InterpolatedValue;

        /// <summary>
        /// Client and server instances alike register with the batcher. Only the client loads the
        /// visual, and only when it is not loaded yet.
        /// </summary>
        protected override void OnConstructed()
        {
            _remainingLifetime = LifespanSeconds;
            _unityPhys = EntityManager.GetSingleton<UnityPhysicsManager>();
            _lagCompensationBatcher = EntityManager.GetSingleton<ProjectileLagCompensationBatcher>();
            _lagCompensationBatcher.Register(this);
            if (EntityManager.IsClient && HasVisual && !Visual.IsLoaded)
            {
                Visual.Load(AssetName, _unityPhys.Root);
            }
        }

        /// <summary>
        /// When a loaded local projectile is replaced, its visual and last drawn position move to
        /// this instance, so the object is neither reloaded nor restyled. _adoptedVisual then makes
        /// OnLateConstructed skip its setup.
        /// </summary>
        protected override void OnReplacingLocal(EntityLogic localEntity)
        {
            if (localEntity is BaseProjectileEntity local && local.Visual.IsLoaded)
            {
                Visual = local.Visual;
                // The replacement owns the asset now; this one must not unload it.
                local.Visual = new AddressableGameObject();
                _lastVisualPosition = local._lastVisualPosition;
                _adoptedVisual = true;
            }
        }

        public Vector3 Velocity => _velocity.Value;

        public float RemainingLife => _remainingLifetime;

        public void Init(ProjectileInitParams initParams)
        {
            _position.Value = initParams.startPosition;
            _velocity.Value = initParams.direction * InitialSpeed;
            _ownerEntityRef.Value = initParams.ownerEntityRef;
        }

        /// <summary>
        /// Sets flight state directly, bypassing InitialSpeed and leaving the owner reference
        /// untouched.
        /// </summary>
        public void InitTransfer(Vector3 position, Vector3 velocity, float remainingLife)
        {
            _position.Value = position;
            _velocity.Value = velocity;
            _remainingLifetime = remainingLife;
        }

        protected override void OnLateConstructed()
        {
            if (_adoptedVisual || !HasVisual)
            {
                return;
            }

            // Styling and placement wait until the asset has loaded. The trail is cleared before
            // it is enabled so it does not draw a streak from wherever the object was before.
            Visual.OnLoaded(gameObject =>
            {
                EntityStyle.ApplyTo(gameObject, Game, _unityPhys.ServerId);
                _lastVisualPosition = _position.InterpolatedValue;
                gameObject.transform.localPosition = _lastVisualPosition;
                TrailRenderer trail = gameObject.GetComponent<TrailRenderer>();
                trail.Clear();
                trail.enabled = true;

                Vector3 entryAnchor;
                // Only a projectile without a valid owner reference tries to claim a trail relayed
                // through a portal near its start. The returned exit point becomes the trail's
                // first point, which visually joins the two flights.
                if (!_ownerEntityRef.Value.IsValid && ProjectileTrailRelay.TryClaim(_unityPhys.ToWorld(_position.Value), out entryAnchor))
                {
                    trail.AddPositions(new[] { entryAnchor });
                }
            });
        }

        /// <summary>
        /// Clients simulate only locally controlled projectiles; the rest follow the synced,
        /// interpolated values. On the server, flight is run by ProjectileLagCompensationBatcher,
        /// so here only the linger countdown after a hit happens.
        /// </summary>
        protected override void Update()
        {
            if (EntityManager.IsClient && !IsLocalControlled)
            {
                return;
            }

            if (_hasHit.Value)
            {
                _remainingLifetime -= NetworkGeneral.SecondsPerTick;
                if (_remainingLifetime <= 0f)
                {
                    Destroy();
                }

                return;
            }

            if (EntityManager.IsClient)
            {
                DoProjectileUpdate();
            }
        }

        /// <summary>
        /// Shared by all projectiles. A cast sees at most 64 hits, and each cast overwrites the
        /// previous results, so hits must be used before the next cast.
        /// </summary>
        private static readonly RaycastHit[] _raycastHits = new RaycastHit[64];

        // Reused across ticks to avoid allocating a comparer for every sort.
        private static readonly IComparer<RaycastHit> _hitDistanceComparer = Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));

        protected static readonly int DefaultHitMask = ~LayerMask.GetMask("CharacterController", "Portal");

        public void DoProjectileUpdate()
        {
            if (_hasHit.Value)
            {
                return;
            }

            // One tick of travel at the current velocity. For example, at speed 50 and a 0.02 s
            // tick the cast is 1 unit long.
            Vector3 movementThisTick = NetworkGeneral.SecondsPerTick * _velocity.Value;

            // The synced position is local to the physics root, while casts need world space, so
            // it is converted first.
            Vector3 worldPosition = _unityPhys.ToWorld(_position.Value);

            int hitCount = Radius > 0
                ? _unityPhys.PhysicsScene.SphereCast(worldPosition, Radius, movementThisTick.normalized, _raycastHits,
                    movementThisTick.magnitude, HitMask)
                : _unityPhys.PhysicsScene.Raycast(worldPosition, movementThisTick.normalized, _raycastHits,
                    movementThisTick.magnitude, HitMask);

            // Distance to the earliest portal crossing within this tick's movement. When nothing
            // is crossed this is float.MaxValue, so no hit is cut off.
            float portalCutoff = PortalCutoffDistance(movementThisTick, out PortalEntity crossed);

            // A flight that crosses a portal this tick hands its trail over.
            if (EntityManager.IsClient && portalCutoff < float.MaxValue)
            {
                TryHandOffTrail();
            }

            if (EntityManager.IsServer && crossed != null)
            {
                ServerProjectileCrossed?.Invoke(this, crossed);
            }

            if (hitCount == 0)
            {
                Move(movementThisTick);
            }
            else
            {
                // The cast results are not ordered by distance, so they are sorted to let
                // ProcessHits act on the nearest qualifying hit first.
                Array.Sort(_raycastHits, 0, hitCount, _hitDistanceComparer);

                bool didHit = ProcessHits(_raycastHits, hitCount, portalCutoff);

                // A hit ends the flight. The position is already at the contact point, and the
                // lifetime is replaced by the linger time that Update counts down.
                if (didHit)
                {
                    _hasHit.Value = true;
                    _remainingLifetime = LingerTimeSeconds;
                }
                else
                {
                    // Every hit was skipped, either as the owner's own hurtbox or as lying past a
                    // portal, so flight goes on as if nothing was hit.
                    Move(movementThisTick);
                }
            }

            // Move has used up the lifespan, 10 s by default, so the projectile is removed.
            if (_remainingLifetime <= 0)
            {
                Destroy();
            }
        }

        /// <summary>
        /// Position advances before velocity changes, so drag and gravity take effect from the next
        /// tick. Drag compounds per tick: over ticks totalling one second the factors multiply to
        /// 0.92, so without gravity a speed of 50 falls to 46.
        /// </summary>
        protected virtual void Move(Vector3 movement)
        {
            _position.Value += movement;

            _velocity.Value *= Mathf.Pow(1.0f - DragPerSecond, NetworkGeneral.SecondsPerTick);

            if (IsGravityAffected)
            {
                _velocity.Value += Vector3.down * GravityConstant * NetworkGeneral.SecondsPerTick;
            }

            _remainingLifetime -= NetworkGeneral.SecondsPerTick;
        }

        /// <summary>
        /// The crossing fraction times the segment length gives a distance from the start that can
        /// be compared with RaycastHit.distance. For example, t of 0.25 on a 2 unit move gives 0.5.
        /// This works in server-local positions, the space the portals use.
        /// </summary>
        private float PortalCutoffDistance(Vector3 movementThisTick, out PortalEntity crossedPortal)
        {
            Vector3 origin = _position.Value;
            if (!PortalEntity.TryFindCrossing(EntityManager, origin, origin + movementThisTick, out crossedPortal, out float crossingT))
                return float.MaxValue;

            return crossingT * movementThisTick.magnitude;
        }

        protected virtual bool ProcessHits(RaycastHit[] hits, int count, float portalCutoff)
        {
            // The owner is looked up on every call. If the lookup fails, parent and hurtboxOwner
            // are null.
            EntityManager.TryGetEntityById(_ownerEntityRef.Value, out EntityLogic? parent);
            IHurtboxParent? hurtboxOwner = parent as IHurtboxParent;

            for (int j = 0; j < count; j++)
            {
                RaycastHit raycastHit = hits[j];

                // Hits beyond the portal crossing lie on the other side of it.
                if (raycastHit.distance >= portalCutoff)
                {
                    break;
                }

                HitClassification classification =
                    HurtboxColliderExtensions.ClassifyHit(raycastHit.collider, hurtboxOwner,
                        out IHurtboxParent? hitHurtboxParent);

                // The shooter's own hurtboxes are passed through rather than stopping the
                // projectile.
                if (classification == HitClassification.OwnerHurtbox)
                {
                    continue;
                }

                // A zero distance means the cast began inside the collider, where the hit point
                // gives no usable position, so the projectile's own position is used instead.
                Vector3 contactPoint = raycastHit.distance > 0f ? raycastHit.point : _unityPhys.ToWorld(_position.Value);

                if (classification == HitClassification.NonOwnerHurtbox)
                {
                    hitHurtboxParent.ModifyHealth((ushort)Damage, DamageType, this, _velocity.Value, contactPoint, raycastHit.collider);

                    if (OnHurtboxSoundEffect != SoundEffect.None)
                    {
                        PlayNetworkedSound(OnHurtboxSoundEffect, _unityPhys.ToLocal(contactPoint));
                    }
                }
                else
                {
                    PlayNetworkedSound(OnImpactSoundEffect, _unityPhys.ToLocal(contactPoint));

                    // Marks are left only on surfaces without a rigidbody, and only for hits that
                    // have a real contact point.
                    if (raycastHit.distance > 0f && raycastHit.rigidbody == null)
                    {
                        PlaceNetworkedMark(ImpactMark, _unityPhys.ToLocal(contactPoint), raycastHit.normal);
                    }
                }

                // Snapping to the contact point makes the lingering projectile and its visual stop
                // at the impact.
                _position.Value = _unityPhys.ToLocal(contactPoint);
                return true;
            }

            return false;
        }

        /// <summary>
        /// On the server the projectile detaches before its parent is destroyed, so it is no longer
        /// that parent's child.
        /// </summary>
        protected override void OnBeforeParentDestroy()
        {
            if (EntityManager.IsServer)
            {
                SetParent(null);
            }
        }

        /// <summary>
        /// Trails are handed off only by projectiles that had not hit. Visual.Destroy runs after
        /// the handoff, and a handed-off visual has already been swapped for an empty one, so the
        /// relay's object is left alone.
        /// </summary>
        protected override void OnDestroy()
        {
            _lagCompensationBatcher.Unregister(this);
            if (EntityManager.IsClient && !_hasHit.Value)
            {
                TryHandOffTrail();
            }

            Visual.Destroy();
        }

        private void TryHandOffTrail()
        {
            // Skipped during rollback so that resimulated ticks do not hand the trail off.
            if (!Visual.IsLoaded || EntityManager.InRollBackState)
            {
                return;
            }

            Vector3 worldPosition = _unityPhys.ToWorld(_position.Value);
            // The test segment reaches a tenth of a second of flight on each side of the position,
            // 5 units each way at speed 50. This catches a crossing that was just made or is about
            // to happen.
            Vector3 stepVector = _velocity.Value * 0.1f;

            // The first active portal the segment crosses takes the trail, and later portals are
            // not checked.
            foreach (PortalRenderer portal in PortalRenderer.All)
            {
                if (portal == null || !portal.Portal.IsActive ||
                    !portal.TrySegmentCross(worldPosition - stepVector, worldPosition + stepVector, out Vector3 entryPoint))
                    continue;

                ProjectileTrailRelay.HandOff(Visual, portal, entryPoint, _velocity.Value);
                // Released rather than destroyed: the relay owns the object now.
                Visual = new AddressableGameObject();
                return;
            }
        }

        protected override void VisualUpdate()
        {
            if (!Visual.IsLoaded)
            {
                return;
            }

            Vector3 currentPosition = _position.InterpolatedValue;
            Transform t = Visual.GameObject.transform;
            t.localPosition = currentPosition;

            // The facing follows on-screen motion. Below 0.01 units of movement the rotation is
            // kept, which also avoids LookRotation on a zero vector.
            Vector3 frameVelocity = currentPosition - _lastVisualPosition;
            if (frameVelocity.sqrMagnitude > 0.0001f)
            {
                t.rotation = Quaternion.LookRotation(frameVelocity);
            }

            _lastVisualPosition = currentPosition;
        }
    }
}
