/*
 * Shared network setup used by both ends of the game. It holds the fixed tick rate, a game key
 * built from a build sha that is read from disk on first use, the interpolation functions for
 * snapshotted field types, and the table that maps each GameEntities id to a factory for its
 * entity class.
 */
using LiteEntitySystem;
using LiteEntitySystem.Internal;
using UnityEngine;

namespace Code.Shared
{
    public static class NetworkGeneral
    {
        // Fixed simulation rate.
        public const int TicksPerSecond = 20;
        /// <summary>
        /// At 20 ticks per second this is 0.05 seconds per tick.
        /// </summary>
        public const float SecondsPerTick = 1f / TicksPerSecond;

        // Build sha read from StreamingAssets; part of the game key so different builds do not match.
        private static string _buildSha;
        /// <summary>
        /// The file is read only on first access and the result is cached. If the read throws, the
        /// field stays null, so the next access tries the read again.
        /// </summary>
        public static string BuildSha => _buildSha ?? (_buildSha = ResolveBuildSha());
        /// <summary>
        /// The key is the fixed prefix, then a space, then the trimmed sha.
        /// </summary>
        public static string CurrentGameKey => "Wrong Warp " + BuildSha;

        private static string ResolveBuildSha()
        {
            var path = System.IO.Path.Combine(Application.streamingAssetsPath, "build-sha.txt");
            // Trim strips leading and trailing whitespace, such as a trailing newline in the file.
            // Without it, that whitespace would become part of the game key.
            return System.IO.File.ReadAllText(path).Trim();
        }

        /// <summary>
        /// Each call pairs a field type with a blend function that the entity manager uses for that
        /// type. These are the Lerp and Slerp functions of the types themselves.
        /// </summary>
        public static void RegisterNetworkFieldTypes()
        {
            // Interpolation behavior is chosen by the snapshotted type, not entity logic:
            // vectors and quaternions blend positional fields smoothly between authoritative states.
            EntityManager.RegisterFieldType<Vector3>(Vector3.Lerp);
            EntityManager.RegisterFieldType<Vector2>(Vector2.Lerp);
            EntityManager.RegisterFieldType<Quaternion>(Quaternion.Slerp);
            EntityManager.RegisterFieldType<CompressedQuaternion>(CompressedQuaternion.Slerp);
            EntityManager.RegisterFieldType<ByteAngle>(ByteAngle.Lerp);
        }

        /// <summary>
        /// Each call builds a new map. Every registration pairs one GameEntities id with a factory
        /// that receives the entity params. Only the Physics factory uses the two arguments: it
        /// captures them and passes them to Init on the new manager.
        /// </summary>
        public static EntityTypesMap<GameEntities> GetBaseEntityTypesMap(Transform gameRootTransform, byte serverId)
        {
            return new EntityTypesMap<GameEntities>()
                .Register<UnityPhysicsManager>(GameEntities.Physics,
                    e => new UnityPhysicsManager(e).Init(gameRootTransform,  serverId))
                .Register<BasePawnController>(GameEntities.PlayerController, e => new BasePawnController(e))
                .Register<ProjectileLagCompensationBatcher>(GameEntities.ProjectileLagCompensationBatcher,
                    e => new ProjectileLagCompensationBatcher(e))
                .Register<SyncedRigidbodyCube>(GameEntities.RigidbodyCube,
                    e => new SyncedRigidbodyCube(e))
                .Register<DroppedItemEntity>(GameEntities.DroppedItem, e => new DroppedItemEntity(e))
                .Register<ChestEntity>(GameEntities.Chest, e => new ChestEntity(e))
                .Register<InventoryAccessManager>(GameEntities.InventoryAccessManager, e => new InventoryAccessManager(e))
                .Register<PortalEntity>(GameEntities.Portal, e => new PortalEntity(e))
                .Register<RadioEntity>(GameEntities.Radio, e => new RadioEntity(e))
                .Register<Koth.KnightPawn>(GameEntities.Knight, e => new Koth.KnightPawn(e))
                .Register<HeldItemEntity>(GameEntities.HeldItem, e => new HeldItemEntity(e))
                .Register<Koth.ShotgunProjectileEntity>(GameEntities.ShotgunProjectile, e => new Koth.ShotgunProjectileEntity(e))
                .Register<Koth.TestWandProjectileEntity>(GameEntities.TestWandProjectile,
                    e => new Koth.TestWandProjectileEntity(e))
                .Register<Koth.AbominationPawn>(GameEntities.Abomination, e => new Koth.AbominationPawn(e))
                .Register<BaseHumanoidRagdollEntity>(GameEntities.HumanoidRagdoll, e => new BaseHumanoidRagdollEntity(e))
                .Register<InventoryEntity>(GameEntities.Inventory, e => new InventoryEntity(e))
                .Register<Koth.SeagullPawn>(GameEntities.Seagull, e => new Koth.SeagullPawn(e))
                .Register<Koth.BeholderPawn>(GameEntities.Beholder, e => new Koth.BeholderPawn(e))
                .Register<Koth.SkeletonPawn>(GameEntities.Skeleton, e => new Koth.SkeletonPawn(e))
                .Register<Koth.TestDummyPawn>(GameEntities.TestDummy, e => new Koth.TestDummyPawn(e))
                .Register<Halls.HallsPlayerPawn>(GameEntities.HallsPlayer,
                    e => new Halls.HallsPlayerPawn(e))
                .Register<Climber.ClimberPawn>(GameEntities.ClimberPlayer, e => new Climber.ClimberPawn(e))
                .Register<Climber.ModularCentipedePawn>(GameEntities.ModularCentipede,
                    e => new Climber.ModularCentipedePawn(e))
                .Register<Climber.ClimberLimbSwingEntity>(GameEntities.ClimberLimbSwing,
                    e => new Climber.ClimberLimbSwingEntity(e))
                .Register<Climber.ModularRagdollEntity>(GameEntities.ModularRagdoll,
                    e => new Climber.ModularRagdollEntity(e))
                .Register<Climber.ObserverEntity>(GameEntities.Observer,
                    e => new Climber.ObserverEntity(e))
                .Register<SwapPresentation>(GameEntities.SwapPresentation, e => new SwapPresentation(e));
        }
    }
}
