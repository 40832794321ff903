/*
 * Xunit tests that spawn pawns on a Koth test world and check four things: the spawner's Koth
 * kinds, spawn point and three-slot kit; the debug cycle key swapping through every kind in order;
 * hurtbox kills leaving a posed ragdoll that keeps the kit; and shotgun firing. Each test builds
 * its own TestWorld under `using`, so it is disposed when the test ends. Player input reaches the
 * server by queueing PlayerInputPacket values on the relay queue handed out by RelayedController
 * and then ticking the server with that queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Code.Shared;
using Code.Shared.Halls;
using Code.Shared.Koth;
using LiteEntitySystem;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class KothPawnTests
    {
        /// <summary>
        /// Position a fresh Koth pawn is expected to spawn at; the cycle test first walks the pawn
        /// off it so that a swap keeping the position can be told apart from a respawn here.
        /// </summary>
        private static readonly Vector3 KothSpawnPoint = new Vector3(5, 33.4f, 565.44f);

        /// <summary>
        /// Kit check shared by Koth pawns, Halls pawns, cycled pawns and respawns: slot 0 must hold
        /// the shotgun, slot 1 the test wand and slot 2 the health potion.
        /// </summary>
        private static void AssertKothKit(BasePlayablePawnLogic pawn)
        {
            InventoryEntity inventory = pawn.OwnInventory;
            Assert.NotNull(inventory);
            Assert.Equal(ItemType.KothShotgun, inventory.GetSlot(0).itemType);
            Assert.Equal(ItemType.KothTestWand, inventory.GetSlot(1).itemType);
            Assert.Equal(ItemType.KothHealthPotion, inventory.GetSlot(2).itemType);
        }

        [Fact]
        public void SpawnGivesKothAndHallsPawnsTheKothKit()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
            ServerEntityManager server = world.Server;

            BasePlayablePawnLogic koth = PawnSpawner.Spawn(server, GameType.Koth);
            Assert.Contains(PawnSpawner.KindOf(koth), PawnSpawner.KothPlayerKinds);
            Assert.Equal(KothSpawnPoint, koth.RawPosition);
            AssertKothKit(koth);

            BasePlayablePawnLogic halls = PawnSpawner.Spawn(server, GameType.Halls);
            Assert.IsType<HallsPlayerPawn>(halls);
            AssertKothKit(halls);
            // A Halls pawn gets the Koth kit but is not part of the Koth kind rotation, so asking
            // for its next Koth kind must yield null.
            Assert.Null(PawnSpawner.SpawnNextKothKind(server, halls));
        }

        [Fact]
        public void DebugCycleKeySwapsThroughEveryKothKindInOrder()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
            ServerEntityManager server = world.Server;
            BasePawnController controller = world.RelayedController(out Queue<PlayerInputPacket> relay);
            BasePlayablePawnLogic current = PawnSpawner.Spawn(server, GameType.Koth);
            controller.ResumeControl(current);
            int index = Array.IndexOf(PawnSpawner.KothPlayerKinds, PawnSpawner.KindOf(current));
            // Five forward packets are queued before one server tick; the next assertion only
            // requires the pawn's x or z to differ from the spawn point.
            for (int i = 0; i < 5; i++)
                relay.Enqueue(new PlayerInputPacket { stickyHeldKeys = GameKeys.Forward, look = current.RawLook });
            world.TickServer(1, relay);
            Assert.NotEqual((KothSpawnPoint.x, KothSpawnPoint.z), (current.RawPosition.x, current.RawPosition.z));

            // Runs exactly KothPlayerKinds.Length swaps, so the last one returns to the starting
            // kind; with 4 kinds and a start index of 2, i = 1..4 expects kinds 3, 0, 1, 2.
            for (int i = 1; i <= PawnSpawner.KothPlayerKinds.Length; i++)
            {
                Vector3 at = current.RawPosition;
                relay.Enqueue(new PlayerInputPacket { clickedKeys = GameKeys.DebugCyclePawn });
                world.TickServer(1, relay);

                BasePlayablePawnLogic next = controller.ControlledEntity;
                Assert.Equal(PawnSpawner.KothPlayerKinds[(index + i) % PawnSpawner.KothPlayerKinds.Length], PawnSpawner.KindOf(next));
                Assert.True(current.IsDestroyed);
                // Only x and z are compared, so the swapped pawn must take over the old pawn's
                // ground position while its height is left free.
                Assert.Equal((at.x, at.z), (next.RawPosition.x, next.RawPosition.z));
                AssertKothKit(next);
                current = next;
            }
        }

        [Fact]
        public void EachKothKindKilledThroughItsHurtboxLeavesItsPosedRagdollHoldingItsKit()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
            ServerEntityManager server = world.Server;
            BasePlayablePawnLogic pawn = PawnSpawner.Spawn(server, GameType.Koth);
            for (int i = 0; i < PawnSpawner.KothPlayerKinds.Length; i++)
            {
                // The next kind is spawned before the current pawn is killed, and it becomes the
                // pawn tested on the following pass, so each kind dies once.
                BasePlayablePawnLogic next = PawnSpawner.SpawnNextKothKind(server, pawn);
                world.Tick();
                Animator body = pawn.CoreAddressable.GameObject.GetComponent<Animator>();
                Vector3 hips = body.GetBoneTransform(HumanBodyBones.Hips).position;
                Collider head = body.GetBoneTransform(HumanBodyBones.Head).GetComponent<Collider>();
                // A null shooter counts as a non-owner, so the head collider classifies as a
                // hurtbox hit and hands out the pawn as the target.
                Assert.Equal(HitClassification.NonOwnerHurtbox, head.ClassifyHit(null, out IHurtboxParent hit));
                // 200 points of normal damage are applied at the head's position; the next
                // assertion expects this to destroy the pawn.
                hit.ModifyHealth(200, DamageType.Normal, null, Vector3.forward, head.transform.position, head);
                Assert.True(pawn.IsDestroyed);

                // The body falls where it stood, in the pawn's pose, and holds the pawn's grid.
                var ragdoll = server.GetEntities<BaseHumanoidRagdollEntity>().Single(r => r.InventoryRef == pawn.InventoryRef);
                // Ragdoll part 0 must lie on the hips to within 1e-4, and the head more than 0.4
                // above them, so the ragdoll keeps the upright pose the pawn had.
                Assert.True(Vector3.Distance(hips, ragdoll.PartTransform(0).position) < 1e-4f);
                Assert.True(ragdoll.PartTransform((byte)HumanoidBone.Head).position.y > hips.y + 0.4f);
                // Two ticks let the ragdoll replicate, after which the client copy must also have
                // a head part.
                world.Tick(2);
                Assert.True(world.Client.TryGetEntityById(ragdoll, out BaseHumanoidRagdollEntity seen));
                Assert.NotNull(seen.PartTransform((byte)HumanoidBone.Head));
                Assert.True(server.TryGetEntityById(ragdoll.InventoryRef, out InventoryEntity kit));
                Assert.Equal(ItemType.KothShotgun, kit.GetSlot(0).itemType);
                pawn = next;
            }
        }

        [Fact]
        public void FiringTheShotgunSpawnsEightPelletsThatStrikeTheKnightInFrontThenWaitsOutItsCooldown()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
            ServerEntityManager server = world.Server;
            BasePawnController controller = world.RelayedController(out Queue<PlayerInputPacket> relay);
            BasePlayablePawnLogic pawn = PawnSpawner.Spawn(server, GameType.Koth);
            controller.ResumeControl(pawn);
            ushort durability = pawn.OwnInventory.GetSlot(0).durability;
            // The knight is placed 4 units along +z from the shooter, directly in the pellets'
            // path.
            KnightPawn target = server.AddEntity<KnightPawn>(p => p.Spawn(pawn.RawPosition + Vector3.forward * 4f));

            // Item1 selects the shotgun and Fire shoots it, both within one server tick.
            relay.Enqueue(new PlayerInputPacket { clickedKeys = GameKeys.Item1 });
            relay.Enqueue(new PlayerInputPacket { clickedKeys = GameKeys.Fire });
            world.TickServer(1, relay);

            Assert.Equal(HeldItemType.Shotgun, pawn.HeldItemType);
            Assert.Equal(8, server.GetEntities<ShotgunProjectileEntity>().Count());
            Assert.Equal(durability - 1, pawn.OwnInventory.GetSlot(0).durability);
            world.Tick();
            ShotgunProjectileEntity[] seen = world.Client.GetEntities<ShotgunProjectileEntity>().ToArray();
            Assert.Equal(8, seen.Length);
            // Every pellet the client received must have its trail renderer enabled.
            Assert.All(seen, p => Assert.True(p.Visual.GameObject.GetComponent<TrailRenderer>().enabled));

            // A second Fire right away falls inside the cooldown, so the pellet count and
            // durability must stay as they were after the first shot.
            relay.Enqueue(new PlayerInputPacket { clickedKeys = GameKeys.Fire });
            world.TickServer(1, relay);

            Assert.Equal(8, server.GetEntities<ShotgunProjectileEntity>().Count());
            Assert.Equal(durability - 1, pawn.OwnInventory.GetSlot(0).durability);
            // Four more ticks give the pellets time to reach the knight.
            world.TickServer(4);
            Assert.True(target.NormalInjury > 0, "no pellet struck the knight in front");
        }
    }
}
