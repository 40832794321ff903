// Stand-in for Unity's 3D physics (UnityEngine): queries answer against the box, sphere, capsule and CharacterController colliders of their
// physics scene (a mesh collider as its bounds); a CharacterController's Move stops and slides at them; a simulation step moves non-kinematic
// Rigidbodies by velocity and gravity, stops them at what they meet and sends the collision messages. No joints, no friction.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, Acceleration = 5 }
    public enum RigidbodyInterpolation { None }
    public enum CollisionDetectionMode { Discrete, ContinuousDynamic, ContinuousSpeculative }
    public enum SimulationMode { FixedUpdate, Script }
    public enum PhysicsMaterialCombine { Average, Minimum }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotation = 112
    }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        static uint[] _ignoreMatrix;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static SimulationMode simulationMode { get; set; }
        public static PhysicsScene defaultPhysicsScene => default;

        /// <summary>
        /// Steps the default scene whatever simulationMode holds, while Unity refuses a hand-called
        /// Physics.Simulate and runs no step while its simulation mode is FixedUpdate.
        /// </summary>
        public static void Simulate(float step) => defaultPhysicsScene.Simulate(step);
        /// <summary>
        /// An empty body: queries here read each collider's transform when they run, so there is
        /// nothing to sync, unlike Unity, which pushes pending transform changes into its physics
        /// engine here.
        /// </summary>
        public static void SyncTransforms() { }

        // The project's layer collision matrix: ProjectSettings/DynamicsManager.txt lists the ignored pairs of layer names.
        static uint[] IgnoreMatrix
        {
            get
            {
                if (_ignoreMatrix != null) return _ignoreMatrix;
                var matrix = new uint[32];
                foreach (var line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "ProjectSettings", "DynamicsManager.txt")))
                {
                    var pair = line.Split(',');
                    if (pair.Length != 2) continue;
                    int a = LayerMask.NameToLayer(pair[0].Trim()), b = LayerMask.NameToLayer(pair[1].Trim());
                    matrix[a] |= 1u << b;
                    matrix[b] |= 1u << a;
                }
                return _ignoreMatrix = matrix;
            }
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) =>
            layer1 >= 0 && layer1 < 32 && layer2 >= 0 && layer2 < 32 && (IgnoreMatrix[layer1] & (1u << layer2)) != 0;

        // The layers a body or a controller on the layer collides with.
        internal static int CollisionMask(int layer) => (int)~IgnoreMatrix[layer];

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            defaultPhysicsScene.Raycast(origin, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            defaultPhysicsScene.SphereCast(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            defaultPhysicsScene.BoxCast(center, halfExtents, direction, out hitInfo, orientation, maxDistance, layerMask, queryTriggerInteraction);

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(0, Shape.Segment(start, end, radius), layerMask, queryTriggerInteraction).Count > 0;

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(0, Shape.Segment(point0, point1, radius), layerMask, queryTriggerInteraction), results);

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB,
            Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            return colliderA.TryShape(positionA, rotationA, out Shape a) && colliderB.TryShape(positionB, rotationB, out Shape b)
                   && ShapeMath.Penetration(a, b, out direction, out distance);
        }

        // The physics scene an object's colliders stand in; -1 under DontDestroyOnLoad, where nothing is hit.
        internal static int SceneOf(GameObject go) => go.scene._handle == -1 ? -1 : go.scene.GetPhysicsScene()._handle;

        // The colliders of the physics scene on the mask's layers near a shape moved by the motion: enabled, in active objects.
        internal static IEnumerable<(Collider collider, Shape shape)> Near(int scene, int layerMask, bool triggers, Shape shape, Vector3 motion)
        {
            Collider._all.RemoveAll(c => c._destroyed);
            Vector3 from = shape.Center;
            for (int i = 0; i < Collider._all.Count; i++)
            {
                Collider c = Collider._all[i];
                if (!c.enabled || (c.isTrigger && !triggers) || (layerMask & (1 << c.gameObject.layer)) == 0 || !c.gameObject.activeInHierarchy
                    || SceneOf(c.gameObject) != scene || !c.TryShape(out Shape s)) continue;
                float along = motion == Vector3.zero ? 0f : Mathf.Clamp(Vector3.Dot(s.Center - from, motion) / motion.sqrMagnitude, 0f, 1f);
                if ((from + motion * along - s.Center).magnitude <= shape.Bound + s.Bound + ShapeMath.Contact) yield return (c, s);
            }
        }

        // Every collider the shape meets moving along the direction; one it starts in is met at distance 0 (a ray starting inside
        // meets nothing there), and only when all hits are asked for, as Unity's single casts skip it.
        internal static List<RaycastHit> Cast(int scene, Shape shape, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query, bool all)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            direction = direction.normalized;
            float reach = Mathf.Min(maxDistance, 1e6f);
            foreach (var (c, s) in Near(scene, layerMask, query != QueryTriggerInteraction.Ignore, shape, direction * reach))
                if (ShapeMath.Sweep(shape, direction, reach, s, 0f, out float distance, out Vector3 point, out Vector3 normal, out bool inside))
                    hits.Add(new RaycastHit { point = point, normal = normal, distance = distance, collider = c });
                else if (inside && all && (shape.Box || shape.Radius > 0f))
                    hits.Add(new RaycastHit { normal = -direction, collider = c });
            return hits;
        }

        internal static List<Collider> Overlap(int scene, Shape shape, int layerMask, QueryTriggerInteraction query)
        {
            var found = new List<Collider>();
            foreach (var (c, s) in Near(scene, layerMask, query != QueryTriggerInteraction.Ignore, shape, Vector3.zero))
                if (ShapeMath.Gap(shape, s, out _, out _) <= 0f) found.Add(c);
            return found;
        }

        internal static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default;
            foreach (var hit in hits)
                if (hitInfo.collider == null || hit.distance < hitInfo.distance) hitInfo = hit;
            return hitInfo.collider != null;
        }

        internal static int Fill<T>(List<T> found, T[] results)
        {
            int count = Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, count);
            return count;
        }
    }

    public struct PhysicsScene : IEquatable<PhysicsScene>
    {
        internal int _handle;

        internal PhysicsScene(int handle) => _handle = handle;

        public bool Equals(PhysicsScene other) => _handle == other._handle;
        public override bool Equals(object obj) => obj is PhysicsScene other && Equals(other);
        public override int GetHashCode() => _handle;
        public static bool operator ==(PhysicsScene a, PhysicsScene b) => a._handle == b._handle;
        public static bool operator !=(PhysicsScene a, PhysicsScene b) => a._handle != b._handle;

        public void Simulate(float step)
        {
            Rigidbody._all.RemoveAll(rb => rb._destroyed);
            foreach (var rb in Rigidbody._all.ToArray())
                if (!rb._destroyed && rb.gameObject.activeInHierarchy && rb.gameObject.scene.GetPhysicsScene() == this) rb.Step(step, _handle);
        }

        public bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Physics.Nearest(Physics.Cast(_handle, Shape.Segment(origin, origin, 0f), direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public int Raycast(Vector3 origin, Vector3 direction, RaycastHit[] raycastHits, float maxDistance = float.PositiveInfinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Physics.Fill(Physics.Cast(_handle, Shape.Segment(origin, origin, 0f), direction, maxDistance, layerMask, queryTriggerInteraction, true), raycastHits);

        public bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Physics.Nearest(Physics.Cast(_handle, Shape.Segment(origin, origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public int SphereCast(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Physics.Fill(Physics.Cast(_handle, Shape.Segment(origin, origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation,
            float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Physics.Nearest(Physics.Cast(_handle, Shape.Cuboid(center, orientation, halfExtents), direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public int OverlapSphere(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Physics.Fill(Physics.Overlap(_handle, Shape.Segment(position, position, radius), layerMask, queryTriggerInteraction), results);
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider == null ? null : collider.attachedRigidbody;
    }

    public struct LayerMask
    {
        static string[] _names;

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        static string[] Names
        {
            get
            {
                if (_names != null) return _names;
                var names = new string[32];
                foreach (var line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "ProjectSettings", "TagManager.txt")))
                {
                    var parts = line.Trim().Split(' ', 2);
                    if (parts.Length == 2 && int.TryParse(parts[0], out int index)) names[index] = parts[1].Trim();
                }
                return _names = names;
            }
        }

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) => this.name = name;

        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        /// <summary>
        /// Bounciness is stored but never read by the step: a contact removes the speed into the
        /// surface outright, so nothing bounces, unlike Unity, where a bouncy material sends the
        /// body back.
        /// </summary>
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> _all = new List<Collider>();

        public Collider() => _all.Add(this);

        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public bool isTrigger { get; set; }
        [field: SerializeField] public PhysicsMaterial material { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        public Vector3 ClosestPoint(Vector3 position)
        {
            if (!TryShape(out Shape shape)) return position;
            ShapeMath.Closest(Shape.Segment(position, position, 0f), shape, out _, out Vector3 core);
            Vector3 away = position - core;
            return away.magnitude <= shape.Radius ? position : core + away.normalized * shape.Radius;
        }

        internal bool TryShape(out Shape shape) => TryShape(transform.position, transform.rotation, out shape);

        // The collider's shape, scaled by its transform, placed at a position and rotation.
        internal virtual bool TryShape(Vector3 position, Quaternion rotation, out Shape shape)
        {
            shape = default;
            return false;
        }

        internal Vector3 Place(Vector3 position, Quaternion rotation, Vector3 center) => position + rotation * Vector3.Scale(center, transform.lossyScale);

        internal float ScaledRadius(float radius, Vector3 scale) => radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
    }

    public class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;

        internal override bool TryShape(Vector3 position, Quaternion rotation, out Shape shape)
        {
            shape = Shape.Cuboid(Place(position, rotation, center), rotation, Vector3.Scale(size, transform.lossyScale) * 0.5f);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;

        internal override bool TryShape(Vector3 position, Quaternion rotation, out Shape shape)
        {
            Vector3 at = Place(position, rotation, center), scale = transform.lossyScale;
            shape = Shape.Segment(at, at, Mathf.Max(ScaledRadius(radius, scale), radius * Mathf.Abs(scale.y)));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        [field: SerializeField] public float height { get; set; } = 2f;

        internal override bool TryShape(Vector3 position, Quaternion rotation, out Shape shape)
        {
            Vector3 scale = transform.lossyScale;
            shape = Shape.Capsule(Place(position, rotation, center), rotation * Vector3.up, ScaledRadius(radius, scale), height * Mathf.Abs(scale.y));
            return true;
        }
    }

    // A mesh collider stands as its mesh's bounds.
    public class MeshCollider : Collider
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }

        internal override bool TryShape(Vector3 position, Quaternion rotation, out Shape shape)
        {
            shape = sharedMesh == null ? default
                : Shape.Cuboid(Place(position, rotation, sharedMesh.bounds.center), rotation, Vector3.Scale(sharedMesh.bounds.extents, transform.lossyScale));
            return sharedMesh != null;
        }
    }

    public class CharacterController : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        [field: SerializeField] public float height { get; set; } = 2f;
        [field: SerializeField] public float skinWidth { get; set; } = 0.08f;
        public bool isGrounded { get; private set; }

        // An upright capsule.
        internal override bool TryShape(Vector3 position, Quaternion rotation, out Shape shape)
        {
            Vector3 scale = transform.lossyScale;
            shape = Shape.Capsule(Place(position, rotation, center), Vector3.up, ScaledRadius(radius, scale), height * Mathf.Abs(scale.y));
            return true;
        }

        // Sweeps the capsule, grown by the skin width, along the motion: first out of the static colliders it stands in (overlap
        // recovery), then up to what it meets, sliding along it for the rest.
        public CollisionFlags Move(Vector3 motion)
        {
            var flags = CollisionFlags.None;
            if (!enabled || !gameObject.activeInHierarchy) return flags;
            int scene = Physics.SceneOf(gameObject), mask = Physics.CollisionMask(gameObject.layer);
            TryShape(out Shape shape);
            shape.Radius += skinWidth;
            foreach (var (c, s) in Physics.Near(scene, mask, false, shape, Vector3.zero))
                if (c != this && !(c is CharacterController) && c.attachedRigidbody == null && ShapeMath.Penetration(shape, s, out Vector3 push, out float depth))
                {
                    transform.position += push * depth;
                    shape = shape.Moved(push * depth);
                }
            // At most four slides per Move, with no climbing of ledges and no slope limit, both of
            // which Unity's controller applies through its step offset and slope limit.
            for (int i = 0; i < 4 && motion.sqrMagnitude > 1e-12f; i++)
            {
                float travel = motion.magnitude;
                Vector3 direction = motion / travel, point = default, normal = default;
                bool hit = false;
                foreach (var (c, s) in Physics.Near(scene, mask, false, shape, motion))
                    if (c != this && ShapeMath.Sweep(shape, direction, travel, s, -skinWidth, out float distance, out Vector3 p, out Vector3 n, out _))
                        (travel, point, normal, hit) = (distance, p, n, true);
                transform.position += direction * travel;
                shape = shape.Moved(direction * travel);
                if (!hit) break;
                flags |= normal.y > 0.01f ? CollisionFlags.Below : normal.y < -0.01f ? CollisionFlags.Above : CollisionFlags.Sides;
                EngineLoop.Send(gameObject, "OnControllerColliderHit", new ControllerColliderHit { point = point, normal = normal });
                motion -= direction * travel;
                motion -= normal * Mathf.Min(0f, Vector3.Dot(motion, normal));
            }
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }
    }

    public class ControllerColliderHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint[] _contacts = Array.Empty<ContactPoint>();
        internal Collider _ownCollider;

        public Vector3 relativeVelocity { get; internal set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider == null ? null : collider.attachedRigidbody;
        public int contactCount => _contacts.Length;
        public ContactPoint GetContact(int index) => _contacts[index];
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> _all = new List<Rigidbody>();
        HashSet<Collider> _touching = new HashSet<Collider>();

        public Rigidbody() => _all.Add(this);

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        [field: SerializeField] public bool isKinematic { get; set; }
        [field: SerializeField] public bool useGravity { get; set; } = true;
        [field: SerializeField] public float mass { get; set; } = 1f;
        [field: SerializeField] public float linearDamping { get; set; }
        [field: SerializeField] public float angularDamping { get; set; } = 0.05f;
        [field: SerializeField] public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        [field: SerializeField] public RigidbodyInterpolation interpolation { get; set; }
        [field: SerializeField] public RigidbodyConstraints constraints { get; set; }
        [field: SerializeField] public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            // The velocity changes at once, scaled by Time.fixedDeltaTime, while Unity gathers the
            // force and applies it only in the next simulation step, so a velocity read straight
            // after AddForce differs from Unity's.
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force * (Time.fixedDeltaTime / mass); break;
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                default: linearVelocity += force; break;
            }
        }

        /// <summary>
        /// The position is ignored and only the linear velocity changes, while Unity also adds the
        /// torque that an off-centre force gives.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);

        // Moves by velocity and gravity; its non-trigger colliders are pushed out of what they overlap, stop at what they meet
        // (their speed into it removed) and slide on; then each collider met hears OnCollisionEnter, or OnCollisionStay if met last step.
        internal void Step(float dt, int scene)
        {
            if (isKinematic) return;
            if (useGravity) linearVelocity += Physics.gravity * dt;
            if (linearDamping > 0f) linearVelocity *= 1f / (1f + linearDamping * dt);
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) linearVelocity = new Vector3(0f, linearVelocity.y, linearVelocity.z);
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) linearVelocity = new Vector3(linearVelocity.x, 0f, linearVelocity.z);
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) linearVelocity = new Vector3(linearVelocity.x, linearVelocity.y, 0f);
            // Trigger colliders are left out of the step, and the step sends no trigger messages,
            // while Unity raises OnTrigger messages when a body's colliders enter or leave
            // triggers.
            var own = new List<Collider>();
            foreach (var c in GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger && c.attachedRigidbody == this) own.Add(c);
            var met = new Dictionary<Collider, Collision>();
            foreach (var c in own)
            {
                c.TryShape(out Shape shape);
                foreach (var (other, s) in Physics.Near(scene, Physics.CollisionMask(c.gameObject.layer), false, shape, Vector3.zero))
                    if (other.attachedRigidbody != this && ShapeMath.Penetration(shape, s, out Vector3 push, out float depth))
                    {
                        transform.position += push * depth;
                        shape = shape.Moved(push * depth);
                        ShapeMath.Gap(shape, s, out _, out Vector3 point);
                        Meet(met, c, other, point, push);
                    }
            }
            Vector3 motion = linearVelocity * dt;
            for (int i = 0; i < 3 && motion.sqrMagnitude > 1e-12f; i++)
            {
                float travel = motion.magnitude;
                Vector3 direction = motion / travel, point = default, normal = default;
                Collider hitOwn = null, hit = null;
                foreach (var c in own)
                {
                    c.TryShape(out Shape shape);
                    foreach (var (other, s) in Physics.Near(scene, Physics.CollisionMask(c.gameObject.layer), false, shape, motion))
                        if (other.attachedRigidbody != this && ShapeMath.Sweep(shape, direction, travel, s, -ShapeMath.Contact, out float distance, out Vector3 p, out Vector3 n, out _))
                            (travel, point, normal, hitOwn, hit) = (distance, p, n, c, other);
                }
                transform.position += direction * travel;
                if (hit == null) break;
                Meet(met, hitOwn, hit, point, normal);
                motion -= direction * travel;
                motion -= normal * Mathf.Min(0f, Vector3.Dot(motion, normal));
            }
            // Spin is neither damped nor changed by contacts: angularDamping and mass play no part
            // here, unlike Unity, which slows the rotation by angularDamping each step.
            if ((constraints & RigidbodyConstraints.FreezeRotation) == 0 && angularVelocity != Vector3.zero)
                transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity.normalized) * transform.rotation;
            foreach (var pair in met)
            {
                string message = _touching.Contains(pair.Key) ? "OnCollisionStay" : "OnCollisionEnter";
                EngineLoop.Send(gameObject, message, pair.Value);
                var back = new Collision { collider = pair.Value._ownCollider, relativeVelocity = -pair.Value.relativeVelocity, _contacts = pair.Value._contacts };
                Rigidbody body = pair.Key.attachedRigidbody;
                EngineLoop.Send(body != null ? body.gameObject : pair.Key.gameObject, message, back);
            }
            // Colliders no longer met simply drop out of the set and no OnCollisionExit is sent,
            // unlike Unity, which sends it when a contact ends.
            _touching = new HashSet<Collider>(met.Keys);
        }

        // A contact: the relative velocity before the speed into the other collider is removed.
        void Meet(Dictionary<Collider, Collision> met, Collider own, Collider other, Vector3 point, Vector3 normal)
        {
            Rigidbody body = other.attachedRigidbody;
            Vector3 relative = (body != null ? body.linearVelocity : Vector3.zero) - linearVelocity;
            // Only this body's velocity changes: the other body is not pushed and no momentum
            // passes between them by mass, as it would in Unity.
            linearVelocity -= normal * Mathf.Min(0f, Vector3.Dot(linearVelocity, normal));
            if (!met.ContainsKey(other))
                met[other] = new Collision { collider = other, _ownCollider = own, relativeVelocity = relative, _contacts = new[] { new ContactPoint { point = point } } };
        }
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public class Joint : Component
    {
        [field: SerializeField] public Rigidbody connectedBody { get; set; }
        [field: SerializeField] public Vector3 anchor { get; set; }
        [field: SerializeField] public Vector3 axis { get; set; } = Vector3.right;
    }

    public class CharacterJoint : Joint
    {
        [field: SerializeField] public Vector3 swingAxis { get; set; } = Vector3.up;
        [field: SerializeField] public SoftJointLimit lowTwistLimit { get; set; }
        [field: SerializeField] public SoftJointLimit highTwistLimit { get; set; }
        [field: SerializeField] public SoftJointLimit swing1Limit { get; set; }
        [field: SerializeField] public SoftJointLimit swing2Limit { get; set; }
        [field: SerializeField] public bool enableProjection { get; set; }
    }
}
