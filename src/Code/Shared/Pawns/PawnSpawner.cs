using System;
using Code.Shared.Climber;
using Code.Shared.Halls;
using Code.Shared.Koth;
using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// The one source of truth for "a new pawn of the active game": which location,
    /// which pawn type, and its starting kit. A respawn through this is exactly a fresh
    /// spawn — location AND loadout.
    /// Chest contents are deliberately NOT included: they're already authoritative
    /// per-chest entities that legitimately persist across deaths.
    /// </summary>
    public static class PawnSpawner
    {
        // The fixed KOTH spawn point.
        private static readonly Vector3 KothSpawnPoint = new Vector3(5, 33.4f, 565.44f);

        // The pawn types that make up the KOTH lineup. SpawnNextKothKind cycles
        // through them in this order.
        public static readonly GameEntities[] KothPlayerKinds =
        {
            GameEntities.Knight, GameEntities.Skeleton, GameEntities.Abomination, GameEntities.TestDummy
        };

        /// <summary>
        /// Spawns a fresh pawn for <paramref name="game"/>. Server side. KOTH spawns a
        /// random lineup kind at the fixed point, Halls and Climber spawn their own pawn
        /// at a random position. KOTH and Halls get the KOTH kit, Climber its own kit.
        /// </summary>
        public static BasePlayablePawnLogic Spawn(LiteEntitySystem.ServerEntityManager server, GameType game)
        {
            Vector2 spawnAt;
            switch (game)
            {
                case GameType.Halls:
                    // The float overload is used here, so both ends are included. Halls pawns
                    // spawn on a line with second coordinate 0, between -25 and 25.
                    spawnAt = new Vector2(UnityEngine.Random.Range(-25, 25f), 0f);
                    break;
                case GameType.Climber:
                    // Climber pawns spawn anywhere in a 20 by 20 square centred on zero.
                    spawnAt = new Vector2(UnityEngine.Random.Range(-10f, 10f),
                        UnityEngine.Random.Range(-10f, 10f));
                    break;
                default: // Koth
                    // KOTH ignores spawnAt and always uses KothSpawnPoint.
                    spawnAt = default;
                    break;
            }

            BasePlayablePawnLogic pawn;
            switch (game)
            {
                case GameType.Koth:
                    // The int overload excludes the max, so the index is 0 to 3. Each lineup kind
                    // is equally likely.
                    pawn = SpawnKothKind(server, KothPlayerKinds[UnityEngine.Random.Range(0, KothPlayerKinds.Length)], KothSpawnPoint);
                    break;
                case GameType.Halls:
                    pawn = server.AddEntity<HallsPlayerPawn>(p => p.Spawn(spawnAt));
                    break;
                case GameType.Climber:
                    pawn = server.AddEntity<ClimberPawn>(p => p.Spawn(spawnAt));
                    break;
                default:
                    // The first switch treats any unknown game as KOTH, but this one throws for
                    // it.
                    throw new ArgumentOutOfRangeException(nameof(game));
            }

            InventoryEntity inventory = pawn.OwnInventory;
            // Halls deliberately gets the KOTH kit. A pawn without an inventory gets no kit at
            // all.
            if (inventory != null && (game == GameType.Koth || game == GameType.Halls))
                FillKothLoadout(inventory);

            if (inventory != null && game == GameType.Climber)
            {
                // Slots 0 to 5 hold the six body parts, and slots 6 and 7 hold the shotgun and
                // wand. Only these slots are written.
                inventory.SetSlot(0, new ItemStack(ItemType.ClimberKnightHead, 1));
                inventory.SetSlot(1, new ItemStack(ItemType.ClimberKnightTorso, 1));
                inventory.SetSlot(2, new ItemStack(ItemType.ClimberKnightLeftArm, 1));
                inventory.SetSlot(3, new ItemStack(ItemType.ClimberKnightRightArm, 1));
                inventory.SetSlot(4, new ItemStack(ItemType.ClimberKnightLeftLeg, 1));
                inventory.SetSlot(5, new ItemStack(ItemType.ClimberKnightRightLeg, 1));
                inventory.SetSlot(6, new ItemStack(ItemType.KothShotgun, 1));
                inventory.SetSlot(7, new ItemStack(ItemType.KothTestWand, 1));
            }

            return pawn;
        }

        /// <summary>The KOTH starting kit (hotbar), same on first spawn and on respawn.</summary>
        private static void FillKothLoadout(InventoryEntity inventory)
        {
            // Only slots 0 to 2 are written. Anything already in other slots stays as it is.
            inventory.SetSlot(0, new ItemStack(ItemType.KothShotgun, 1));
            inventory.SetSlot(1, new ItemStack(ItemType.KothTestWand, 1));
            inventory.SetSlot(2, new ItemStack(ItemType.KothHealthPotion, 1));
        }

        /// <summary>
        /// Server-side KOTH pawn creation for a given kind, spawned at <paramref name="point"/>.
        /// </summary>
        private static BasePlayablePawnLogic SpawnKothKind(LiteEntitySystem.ServerEntityManager server, GameEntities kind, Vector3 point)
        {
            switch (kind)
            {
                case GameEntities.Knight: return server.AddEntity<KnightPawn>(p => p.Spawn(point));
                case GameEntities.Skeleton: return server.AddEntity<SkeletonPawn>(p => p.Spawn(point));
                case GameEntities.Abomination: return server.AddEntity<AbominationPawn>(p => p.Spawn(point));
                case GameEntities.TestDummy: return server.AddEntity<TestDummyPawn>(p => p.Spawn(point));
                default: throw new ArgumentOutOfRangeException(nameof(kind));
            }
        }

        /// <summary>
        /// Spawns the kind that follows <paramref name="current"/>'s kind in
        /// <see cref="KothPlayerKinds"/> (wrapping around) at the current pawn's position,
        /// with the KOTH starting kit. Returns null if the current pawn is not a KOTH kind.
        /// </summary>
        public static BasePlayablePawnLogic SpawnNextKothKind(LiteEntitySystem.ServerEntityManager server, BasePlayablePawnLogic current)
        {
            // Halls, Climber and ModularCentipede pawns give index -1, so the method returns null.
            // A pawn type that KindOf doesn't list throws instead.
            int currentIndex = Array.IndexOf(KothPlayerKinds, KindOf(current));
            if (currentIndex < 0)
                return null;

            // Wraps around, so TestDummy at index 3 gives (3 + 1) % 4 = 0, which is Knight. The
            // current pawn is not removed here; that is left to the caller.
            BasePlayablePawnLogic next = SpawnKothKind(server, KothPlayerKinds[(currentIndex + 1) % KothPlayerKinds.Length], current.Position);
            if (next.OwnInventory != null)
                FillKothLoadout(next.OwnInventory);
            return next;
        }

        public static GameEntities KindOf(BasePlayablePawnLogic pawn)
        {
            switch (pawn)
            {
                case HallsPlayerPawn: return GameEntities.HallsPlayer;
                case AbominationPawn: return GameEntities.Abomination;
                case KnightPawn: return GameEntities.Knight;
                case SkeletonPawn: return GameEntities.Skeleton;
                case TestDummyPawn: return GameEntities.TestDummy;
                case ClimberPawn: return GameEntities.ClimberPlayer;
                case ModularCentipedePawn: return GameEntities.ModularCentipede;
                default: throw new ArgumentOutOfRangeException(nameof(pawn));
            }
        }

        /// <summary>Server-side entity creation for a given kind.</summary>
        public static BasePlayablePawnLogic SpawnKind(LiteEntitySystem.ServerEntityManager server, GameEntities kind)
        {
            switch (kind)
            {
                // Unlike Spawn, this calls no Spawn(position) and gives no starting kit.
                case GameEntities.HallsPlayer: return server.AddEntity<HallsPlayerPawn>();
                case GameEntities.Abomination: return server.AddEntity<AbominationPawn>();
                case GameEntities.Knight: return server.AddEntity<KnightPawn>();
                case GameEntities.Skeleton: return server.AddEntity<SkeletonPawn>();
                case GameEntities.TestDummy: return server.AddEntity<TestDummyPawn>();
                case GameEntities.ClimberPlayer: return server.AddEntity<ClimberPawn>();
                case GameEntities.ModularCentipede: return server.AddEntity<ModularCentipedePawn>();
                default: throw new ArgumentOutOfRangeException(nameof(kind));
            }
        }

        /// <summary>
        /// Client-side standalone entity of the same type as <paramref name="source"/>,
        /// initialized through <paramref name="init"/> during its creation.
        /// </summary>
        public static BasePlayablePawnLogic SpawnStandalone(LiteEntitySystem.ClientEntityManager client, BasePlayablePawnLogic source, Action<BasePlayablePawnLogic> init)
        {
            switch (source)
            {
                // The lambda narrows init's BasePlayablePawnLogic parameter to each concrete pawn
                // type.
                case HallsPlayerPawn: return client.AddStandaloneEntity<HallsPlayerPawn>(e => init(e));
                case AbominationPawn: return client.AddStandaloneEntity<AbominationPawn>(e => init(e));
                case KnightPawn: return client.AddStandaloneEntity<KnightPawn>(e => init(e));
                case SkeletonPawn: return client.AddStandaloneEntity<SkeletonPawn>(e => init(e));
                case TestDummyPawn: return client.AddStandaloneEntity<TestDummyPawn>(e => init(e));
                case ClimberPawn: return client.AddStandaloneEntity<ClimberPawn>(e => init(e));
                case ModularCentipedePawn: return client.AddStandaloneEntity<ModularCentipedePawn>(e => init(e));
                default: throw new ArgumentOutOfRangeException(nameof(source));
            }
        }
    }
}
