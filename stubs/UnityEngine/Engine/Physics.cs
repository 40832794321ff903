// Stand-in for Unity's 3D physics (UnityEngine): queries hit nothing; a simulation step moves non-kinematic Rigidbodies by velocity and gravity, no collisions.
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
    public enum CollisionFlags { None = 0, Below = 4 }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        static uint[] _ignoreMatrix;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static SimulationMode simulationMode { get; set; }
        public static PhysicsScene defaultPhysicsScene => default;

        public static void Simulate(float step) => defaultPhysicsScene.Simulate(step);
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

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            return false;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            return false;
        }

        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            return false;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB,
            Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            return false;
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
                if (!rb._destroyed && rb.gameObject.activeInHierarchy && rb.gameObject.scene.GetPhysicsScene() == this) rb.Step(step);
        }

        public bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            return false;
        }

        public int Raycast(Vector3 origin, Vector3 direction, RaycastHit[] raycastHits, float maxDistance = float.PositiveInfinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;

        public bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            return false;
        }

        public int SphereCast(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;

        public int OverlapSphere(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => 0;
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
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial material { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public Vector3 ClosestPoint(Vector3 position) => position;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float skinWidth { get; set; } = 0.08f;
        public bool isGrounded { get; private set; }

        public CollisionFlags Move(Vector3 motion)
        {
            transform.position += motion;
            isGrounded = motion.y < 0f;
            return isGrounded ? CollisionFlags.Below : CollisionFlags.None;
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

        public Vector3 relativeVelocity { get; internal set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider == null ? null : collider.attachedRigidbody;
        public int contactCount => _contacts.Length;
        public ContactPoint GetContact(int index) => _contacts[index];
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> _all = new List<Rigidbody>();

        public Rigidbody() => _all.Add(this);

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public RigidbodyInterpolation interpolation { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force * (Time.fixedDeltaTime / mass); break;
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                default: linearVelocity += force; break;
            }
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);

        internal void Step(float dt)
        {
            if (isKinematic) return;
            if (useGravity) linearVelocity += Physics.gravity * dt;
            if (linearDamping > 0f) linearVelocity *= 1f / (1f + linearDamping * dt);
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) linearVelocity = new Vector3(0f, linearVelocity.y, linearVelocity.z);
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) linearVelocity = new Vector3(linearVelocity.x, 0f, linearVelocity.z);
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) linearVelocity = new Vector3(linearVelocity.x, linearVelocity.y, 0f);
            transform.position += linearVelocity * dt;
            if ((constraints & RigidbodyConstraints.FreezeRotation) == 0 && angularVelocity != Vector3.zero)
                transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity.normalized) * transform.rotation;
        }
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
    }

    public class CharacterJoint : Joint
    {
        public Vector3 swingAxis { get; set; } = Vector3.up;
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
        public bool enableProjection { get; set; }
    }
}
