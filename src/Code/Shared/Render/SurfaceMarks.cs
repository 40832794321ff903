using System;
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Local-only surface evidence for hits: blood, bullet holes and scorch. Nothing here decides
    /// gameplay - marks are derived from the hit's own data plus a raycast.
    ///
    /// Variant and size are derived rather than random: same hit, same pixels.
    /// </summary>
    public static class SurfaceMarks
    {
        /// One atlas, one UV box per texture.
        public const int AtlasSize = 512;
        public const ushort BloodDamage = 10;

        public static readonly RectInt[] Holes =
        {
            new RectInt(23, 384, 16, 16),
            new RectInt(79, 384, 14, 15),
            new RectInt(42, 384, 16, 16),
            new RectInt(61, 384, 15, 16),
            new RectInt(96, 384, 15, 15),
            new RectInt(134, 384, 14, 13),
            new RectInt(3, 384, 17, 17),
            new RectInt(114, 384, 17, 15),
        };

        public static readonly RectInt[] Blood =
        {
            new RectInt(351, 3, 137, 139),
            new RectInt(268, 285, 86, 87),
            new RectInt(3, 3, 181, 154),
            new RectInt(357, 285, 133, 77),
            new RectInt(402, 160, 98, 97),
            new RectInt(340, 160, 59, 100),
            new RectInt(3, 285, 64, 96),
        };

        public static readonly RectInt[] BloodDrips =
        {
            new RectInt(70, 285, 195, 91),
            new RectInt(134, 160, 203, 113),
        };

        /// Wall decals only - on the floor the drip streaks read as warped blood instead.
        public static readonly RectInt[] BloodOnWalls = Concat(Blood, BloodDrips);

        public static readonly RectInt[] Scorch =
        {
            new RectInt(3, 160, 128, 122),
            new RectInt(187, 3, 161, 148),
        };

        /// Same set the bullets use - anything else would project onto ragdolls and characters too.
        static readonly int WorldMask = ~LayerMask.GetMask(
            "CharacterController", "Portal", "Hurtbox", "Ragdoll", "Interactable", "PlayerPortrait");

        const float SprayDistance = 3f;
        const float DripDistance = 2.5f;

        /// Output of Bleed.
        public static readonly MarkData[] Buffer = new MarkData[2];

        public struct MarkData
        {
            public byte kind;
            public byte seed;
            public byte scale;
            public Vector3 position;
            public Vector3 normal;
        }

        public static MarkData Make(SurfaceMark kind, Vector3 localPosition, Vector3 normal, float scale)
        {
            return new MarkData
            {
                kind = (byte)kind,
                seed = Seed(localPosition),
                scale = (byte)Mathf.RoundToInt(Mathf.Clamp(scale, 0.5f, 1.5f) * 100f),
                position = localPosition,
                normal = normal,
            };
        }

        /// Up to two marks for one hit: one on the surface in the hit's direction, one straight down
        /// under it. Each only exists if its raycast lands.
        public static int Bleed(UnityPhysicsManager phys, Vector3 worldPoint, Vector3 direction, float scale)
        {
            var count = 0;
            // A zero direction skips the spray mark and only the floor cast runs.
            if (direction != Vector3.zero
                && Cast(phys, worldPoint, direction.normalized, SprayDistance, out var onSurface))
            {
                Buffer[count++] = Make(SurfaceMark.Blood, phys.ToLocal(onSurface.point), onSurface.normal, scale);
            }
            if (Cast(phys, worldPoint, Vector3.down, DripDistance, out var onFloor))
            {
                Buffer[count++] = Make(SurfaceMark.Blood, phys.ToLocal(onFloor.point), onFloor.normal, scale);
            }
            return count;
        }

        static bool Cast(UnityPhysicsManager phys, Vector3 from, Vector3 direction, float distance,
            out RaycastHit hit)
        {
            return phys.PhysicsScene.Raycast(from, direction, out hit, distance, WorldMask,
                         QueryTriggerInteraction.Ignore)
                   && hit.rigidbody == null;
        }

        /// Placed at action time on the client, outside of rollback.
        public static void PlaceLocal(EntityLogic entity, in MarkData data)
        {
            // Skipped during rollback so resimulated ticks don't place the same mark again.
            if (entity.EntityManager.IsClient && !entity.EntityManager.InRollBackState)
                Place(entity, data);
        }

        /// Placement for marks received from the network.
        public static void OnReceive(EntityLogic entity, MarkData data)
        {
            if (entity.EntityManager.IsClient)
                Place(entity, data);
        }

        static void Place(EntityLogic entity, in MarkData data)
        {
            var physics = entity.EntityManager.GetSingleton<UnityPhysicsManager>();
            // The entity's own world root, so the mark lives in the world the hit happened in.
            SurfaceMarkPool.Place(physics.Root, data, physics.ToWorld(data.position));
        }

        /// Wide enough that placements a short distance apart usually differ.
        static byte Seed(Vector3 p) => (byte)Mathf.RoundToInt(p.x * 37.1f + p.y * 91.7f + p.z * 53.3f);

        static RectInt[] Concat(RectInt[] a, RectInt[] b)
        {
            var result = new RectInt[a.Length + b.Length];
            a.CopyTo(result, 0);
            b.CopyTo(result, a.Length);
            return result;
        }
    }
}
