/*
 * Runs a climber pawn on the server through relayed input and checks how lost limbs limit what it
 * can hold and how it moves. ControlledClimber hands a freshly spawned climber to a relayed
 * controller, and Feed queues packets and ticks the server. Each test then strips parts with
 * WearPart and asserts on held item, hold hand, occupied hands, planted limb anchors and prone
 * state. Going by the assertions, body slots 2 and 3 hold the arms and 4 and 5 the legs.
 */
using System.Collections.Generic;
using System.Linq;
using Code.Shared;
using Code.Shared.Climber;
using LiteEntitySystem;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class ClimberPawnTests
    {
        // A climber driven by relayed input.
        private static ClimberPawn ControlledClimber(TestWorld world, out Queue<PlayerInputPacket> relay)
        {
            BasePawnController controller = world.RelayedController(out relay);
            var pawn = (ClimberPawn)PawnSpawner.Spawn(world.Server, GameType.Climber);
            controller.ResumeControl(pawn);
            return pawn;
        }

        // One server tick per relayed packet, at least one.
        private static void Feed(TestWorld world, Queue<PlayerInputPacket> relay, params PlayerInputPacket[] packets)
        {
            foreach (PlayerInputPacket packet in packets)
                relay.Enqueue(packet);
            // All packets are queued before the one TickServer call, which is handed the queue to
            // draw them from.
            world.TickServer(1, relay);
        }

        private static PlayerInputPacket Click(GameKeys key) => new PlayerInputPacket { clickedKeys = key };

        [Fact]
        public void HeldItemsNeedTheirArmsAndASpareLimbSwingsFromTheHandThatIsLeft()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Climber));
            ClimberPawn pawn = ControlledClimber(world, out Queue<PlayerInputPacket> relay);
            InventoryEntity inventory = pawn.OwnInventory;
            // The empty packet takes the first tick, so the Item1 click lands on the second.
            Feed(world, relay, new PlayerInputPacket(), Click(GameKeys.Item1));
            Assert.Equal(HeldItemType.Shotgun, pawn.HeldItemType);
            Assert.True(pawn.TwoHanded && pawn.HandOccupied(0) && pawn.HandOccupied(1));

            // The right arm coming off drops the two-handed gun and it cannot be taken up again.
            Assert.True(pawn.WearPart(3, ushort.MaxValue, Vector3.up));
            Assert.False(pawn.Holding);
            Feed(world, relay, Click(GameKeys.Item1));
            Assert.False(pawn.Holding);

            // A spare arm in the hotbar is held in the left hand, the one still there, and swung as a weapon.
            inventory.SetSlot(8, new ItemStack(ItemType.ClimberSkeletonLeftArm, 1));
            Feed(world, relay, Click(GameKeys.Item3));
            Assert.Equal(HeldItemType.ClimberSkeletonLeftArm, pawn.HeldItemType);
            // Hand 0 is the left one, the only arm left after WearPart(3).
            Assert.Equal(0, pawn.HoldHand);
            Assert.True(pawn.HandOccupied(0));
            Assert.False(pawn.HandOccupied(1));
            // Fire with a limb in hand leaves exactly one live ClimberLimbSwingEntity on the
            // server.
            Feed(world, relay, Click(GameKeys.Fire));
            Assert.Single(world.Server.GetEntities<ClimberLimbSwingEntity>(), s => !s.IsDestroyed);

            // The holding arm gone too, nothing can be held.
            Assert.True(pawn.WearPart(2, ushort.MaxValue, Vector3.up));
            Assert.False(pawn.Holding);
        }

        [Fact]
        public void ASpareLimbIsHeldByItsGripPointInTheHandSocketOfTheClientsRig()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Climber));
            ClimberPawn pawn = ControlledClimber(world, out Queue<PlayerInputPacket> relay);
            pawn.OwnInventory.SetSlot(6, new ItemStack(ItemType.ClimberSkeletonRightArm, 1));
            // Item1 takes up the right arm placed in slot 6.
            Feed(world, relay, new PlayerInputPacket(), Click(GameKeys.Item1));
            // Ticking both sides lets the replica and its rig exist on the client.
            world.Tick(3);

            Assert.True(world.Client.TryGetEntityById(pawn, out ClimberPawn replica));
            Transform[] pieces = replica.UnityObject.GetComponentsInChildren<Transform>(true);
            // Transforms under an Animator are left out, so the socket is the one outside the
            // animated hierarchy; Single fails if that leaves none or more than one.
            Transform socket = pieces.Single(p => p.name == "RightHandGripSocket" && p.GetComponentInParent<Animator>() == null);
            Transform grip = Assert.Single(replica.UnityObject.GetComponentsInChildren<GripPoint>(true)).transform;
            Assert.True(Vector3.Distance(socket.position, grip.position) < 1e-3f);
            Assert.True(Quaternion.Angle(socket.rotation, grip.rotation) < 0.5f);

            // The limb's visual skins the bones of its core.
            Transform core = grip.parent;
            SkinnedMeshRenderer visual = core.GetComponentInChildren<SkinnedMeshRenderer>(true);
            Assert.Equal(new[] { "mixamorig:RightArm", "mixamorig:RightForeArm", "mixamorig:RightHand" }, visual.bones.Select(b => b.name));
            Assert.All(visual.bones, b => Assert.Contains(b, core.GetComponentsInChildren<Transform>(true)));
        }

        [Fact]
        public void WithoutLegsTheHandsWalkEachOnItsSideAndOneFreeHandLungesAhead()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Climber));
            ClimberPawn pawn = ControlledClimber(world, out Queue<PlayerInputPacket> relay);
            // Held keeps the pawn's current look in every packet, so only the held keys change
            // between ticks.
            PlayerInputPacket Held(GameKeys keys) => new PlayerInputPacket { stickyHeldKeys = keys, look = pawn.RawLook };
            Feed(world, relay, Held(GameKeys.None));
            // Forward and right are built from the yaw, RawLook.x, alone, so pitch does not tilt
            // them.
            Vector3 forward = Quaternion.Euler(0f, pawn.RawLook.x, 0f) * Vector3.forward;
            Vector3 right = Quaternion.Euler(0f, pawn.RawLook.x, 0f) * Vector3.right;
            pawn.WearPart(4, ushort.MaxValue, Vector3.up);
            pawn.WearPart(5, ushort.MaxValue, Vector3.up);
            Assert.False(pawn.HasLegs);

            // Two free hands walk: both plant, the left one on the body's left, the right one on its right.
            Feed(world, relay, Held(GameKeys.None));
            Assert.True(pawn.HandWalking);
            Assert.True(pawn.HandPlanted(0) && pawn.HandPlanted(1));
            // The left hand must sit more than 0.05 to the body's left, the right more than 0.05
            // to its right.
            Assert.True(Vector3.Dot(pawn.LimbAnchor(0) - pawn.RawPosition, right) < -0.05f);
            Assert.True(Vector3.Dot(pawn.LimbAnchor(1) - pawn.RawPosition, right) > 0.05f);

            // A spare limb taken up in the right hand leaves one free hand: it lunges, planting ahead along the wish.
            pawn.OwnInventory.SetSlot(6, new ItemStack(ItemType.ClimberSkeletonRightArm, 1));
            // Item1 takes the right arm from slot 6, so hand 1 holds it and hand 0 is the free
            // one.
            Feed(world, relay, new PlayerInputPacket { clickedKeys = GameKeys.Item1, look = pawn.RawLook });
            Assert.Equal(1, pawn.HoldHand);
            // Two forward packets give two server ticks for the free hand to lunge and plant.
            Feed(world, relay, Held(GameKeys.Forward), Held(GameKeys.Forward));
            Assert.False(pawn.HandWalking);
            Assert.False(pawn.HandPlanted(1));
            Assert.True(pawn.HandPlanted(0));
            // The free hand's anchor lies more than 0.05 ahead of the body along the yaw forward.
            Assert.True(Vector3.Dot(pawn.LimbAnchor(0) - pawn.RawPosition, forward) > 0.05f);

            // No limbs at all: prone.
            pawn.WearPart(2, ushort.MaxValue, Vector3.up);
            pawn.WearPart(3, ushort.MaxValue, Vector3.up);
            Assert.True(pawn.Prone);
        }
    }
}
