/*
 * Tests of pawn combat and input: hurtbox classification, injury by damage type, death and the
 * controller's respawn countdown; keyboard polling into tapped and held keys and the relay
 * packet's wire format; and projectile flight. LocalPawnEventDispatcher and InputReader hold
 * static state, so the tests unsubscribe their handler and release and re-poll the keys they
 * pressed. This keeps later tests from seeing leftover events or keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Code.Shared;
using Code.Shared.Koth;
using LiteEntitySystem;
using LiteNetLib.Utils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

namespace Game.Tests
{
    public class PawnCombatTests
    {
        // A player's controller on the Koth server, controlling a seagull (its death needs no ragdoll art).
        private static SeagullPawn NewControlledSeagull(TestWorld world, out BasePawnController controller)
        {
            // No input is sent in the combat test, so the relay queue is discarded.
            controller = world.RelayedController(out _);
            SeagullPawn gull = world.Server.AddEntity<SeagullPawn>(p => p.Spawn(new Vector3(0, 10, 0)));
            controller.ResumeControl(gull);
            return gull;
        }

        [Fact]
        public void HurtboxHitsInjureByTypeUpToDeathThenTheControllerRespawnsAfterItsCountdown()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
            SeagullPawn gull = NewControlledSeagull(world, out BasePawnController controller);
            BasePlayablePawnLogic other = world.Server.AddEntity<BeholderPawn>(p => p.Spawn(Vector3.zero));
            var entered = new List<GameType>();
            // The handler is kept in a local so the same delegate instance can be unsubscribed
            // later.
            Action<GameType> onEntered = entered.Add;
            LocalPawnEventDispatcher.OnGameTypeChanged += onEntered;

            // The hurtbox collider of the pawn's body resolves to the pawn: its own shots pass, others' hit.
            Collider hurtbox = gull.CoreAddressable.GameObject.GetComponent<Collider>();
            Assert.Equal(HitClassification.OwnerHurtbox, hurtbox.ClassifyHit(gull, out _));
            Assert.Equal(HitClassification.NonOwnerHurtbox, hurtbox.ClassifyHit(other, out IHurtboxParent hit));
            // Layer 0 is not the hurtbox layer, so the same collider then classifies as
            // NotHurtbox. The layer is restored right after so that later hits still resolve.
            hurtbox.gameObject.layer = 0;
            Assert.Equal(HitClassification.NotHurtbox, hurtbox.ClassifyHit(other, out _));
            hurtbox.gameObject.layer = LayerMask.NameToLayer("Hurtbox");

            // A non-lethal hit injures by its type and knocks back on the next tick.
            hit.ModifyHealth(5, DamageType.Normal, null, Vector3.right);
            // 5 normal damage leaves 15 health, so the seagull starts with 20 points in total.
            Assert.Equal((5, 0, 15), (gull.NormalInjury, gull.BurnInjury, gull.RemainingHealth));
            // Knockback is not applied at once; velocity stays zero until the next tick, which
            // must then move the gull along +x.
            Assert.Equal(Vector3.zero, gull.RawVelocity);
            world.Tick();
            Assert.True(gull.RawPosition.x > 0f);
            BasePlayablePawnLogic seen = world.Client.GetEntities<SeagullPawn>().Single();
            Assert.Equal((5, 15), (seen.NormalInjury, seen.RemainingHealth));
            Assert.Same(seen, LocalPawnEventDispatcher.CurrentPawn);

            // Damage past the remaining health is clamped, kills and frees the controller; the dead take no more.
            hit.ModifyHealth(40, DamageType.Burn, null, Vector3.right);
            // The server tick at death is the reference point for the respawn countdown.
            ushort died = world.Server.Tick;
            Assert.Equal((15, 20, 0), (gull.BurnInjury, gull.TotalInjury, gull.RemainingHealth));
            Assert.True(gull.IsDead);
            Assert.True(gull.IsDestroyed);
            // Damage after death is ignored, so the freeze injury stays 0.
            hit.ModifyHealth(5, DamageType.Freeze, null);
            Assert.Equal(0, gull.FreezeInjury);
            Assert.Null(controller.ControlledEntity);
            world.Tick();
            Assert.Null(LocalPawnEventDispatcher.CurrentPawn);

            // Three seconds (60 ticks) without a pawn, then a fresh Koth pawn with its kit.
            world.TickServer(55);
            Assert.Null(controller.ControlledEntity);
            // Expected timer = 3 s minus the elapsed ticks times SecondsPerTick; the ushort cast
            // keeps the tick difference right if the counter wraps.
            Assert.Equal(3f - (ushort)(world.Server.Tick - died) * NetworkGeneral.SecondsPerTick, controller.RespawnTimer, 3);
            // Seven more ticks take the controller past the three-second mark, so it must then
            // hold a new Koth pawn and show a timer of 0.
            world.TickServer(7);
            BasePlayablePawnLogic respawned = controller.ControlledEntity;
            Assert.NotNull(respawned);
            Assert.Contains(PawnSpawner.KindOf(respawned), PawnSpawner.KothPlayerKinds);
            Assert.Equal(ItemType.KothShotgun, respawned.OwnInventory.GetSlot(0).itemType);
            Assert.Equal(0f, controller.RespawnTimer);

            // The respawned pawn enters the client's game afresh, as the first did.
            world.Tick();
            // The handler is removed before asserting, so `entered` holds exactly one Koth entry
            // for the first pawn and one for the respawn.
            LocalPawnEventDispatcher.OnGameTypeChanged -= onEntered;
            Assert.Equal(respawned.Id, LocalPawnEventDispatcher.CurrentPawn.Id);
            Assert.Equal(new[] { GameType.Koth, GameType.Koth }, entered);
        }

        [Fact]
        public void PolledKeysKeepTapsAndHoldsApartAndSurviveTheRelayPacket()
        {
            var w = (ButtonControl)Keyboard.current["w"];
            var space = (ButtonControl)Keyboard.current["space"];
            var two = (ButtonControl)Keyboard.current["2"];
            var three = (ButtonControl)Keyboard.current["3"];
            InputReader.SetGameplayEnabled(true);
            // An initial poll clears any key state left over before the keys are set.
            InputReader.PollGameKeys();
            try
            {
                // W held across polls; space tapped (pressed and released) and 2 then 3 pressed between polls.
                w.SetPressed(true);
                space.SetPressed(true);
                space.SetPressed(false);
                three.SetPressed(true);
                two.SetPressed(true);
                PlayerInputPacket first = InputReader.PollGameKeys();
                // The space tap was pressed and released between polls but still counts as a
                // click; it is left out of the held keys, while W, 2 and 3 appear in both sets.
                Assert.Equal(GameKeys.Forward | GameKeys.Jump | GameKeys.Item2 | GameKeys.Item3, first.clickedKeys);
                Assert.Equal(GameKeys.Forward | GameKeys.Item2 | GameKeys.Item3, first.stickyHeldKeys);
                // With both Item2 and Item3 set, the packet must report equipped index 2.
                Assert.Equal(2, first.GetItemEquippedIndex());
                Assert.Equal(new Vector2(0, 1), first.GetMovementVector());

                // Next poll: only what is still held; a key released meanwhile still counts once as held.
                two.SetPressed(false);
                three.SetPressed(false);
                PlayerInputPacket second = InputReader.PollGameKeys();
                Assert.Equal(GameKeys.None, second.clickedKeys);
                Assert.Equal(GameKeys.Forward | GameKeys.Item2 | GameKeys.Item3, second.stickyHeldKeys);
                w.SetPressed(false);
                InputReader.PollGameKeys();
                // After W is released, one poll still reports it as held and the poll after that
                // reports nothing.
                Assert.Equal(GameKeys.None, InputReader.PollGameKeys().stickyHeldKeys);

                // The relay packet carries the keys over the wire and sanitizes the look and aim distance.
                first.look = new Vector2(30f, 120f);
                first.aimDistance = float.NaN;
                first.bodyLowered = 200;
                var writer = new NetDataWriter();
                new PawnInputRelayPacket { Input = first }.Serialize(writer);
                var received = new PawnInputRelayPacket();
                received.Deserialize(new NetDataReader(writer.CopyData()));
                Assert.Equal((first.stickyHeldKeys, first.clickedKeys, (byte)200),
                    (received.Input.stickyHeldKeys, received.Input.clickedKeys, received.Input.bodyLowered));
                Assert.Equal(new Vector2(30f, 89.9f), received.Input.look);
                Assert.Equal(0f, received.Input.aimDistance);
                // An infinite yaw must come back as 0, while the in-range pitch of -10 is kept.
                first.look = new Vector2(float.PositiveInfinity, -10f);
                writer.Reset();
                new PawnInputRelayPacket { Input = first }.Serialize(writer);
                received.Deserialize(new NetDataReader(writer.CopyData()));
                Assert.Equal(new Vector2(0f, -10f), received.Input.look);
            }
            finally
            {
                // Releasing the keys and polling twice clears both the clicked and the sticky held
                // state, matching the two polls the W release needed above.
                foreach (ButtonControl key in new[] { w, space, two, three })
                    key.SetPressed(false);
                InputReader.PollGameKeys();
                InputReader.PollGameKeys();
            }
        }

        [Fact]
        public void ProjectilesFlyByVelocityDragAndGravityUntilTheirLifeRunsOut()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
            ServerEntityManager server = world.Server;
            server.Update();
            BasePawnController controller = world.RelayedController(out Queue<PlayerInputPacket> relay);
            BasePlayablePawnLogic pawn = PawnSpawner.Spawn(server, GameType.Koth);
            controller.ResumeControl(pawn);
            // Per-tick drag factor, (1 − DefaultDragPerSecond) raised to the tick length, applied
            // to velocity each tick.
            float drag = Mathf.Pow(1f - BaseProjectileEntity.DefaultDragPerSecond, NetworkGeneral.SecondsPerTick);

            // The player's wand bolt: speed 50, drag, no gravity, a step of velocity * tick per tick.
            relay.Enqueue(new PlayerInputPacket { clickedKeys = GameKeys.Item2 });
            world.TickServer(2, relay);
            relay.Enqueue(new PlayerInputPacket { clickedKeys = GameKeys.Fire, aimDistance = 20f });
            world.TickServer(1, relay);
            TestWandProjectileEntity bolt = server.GetEntities<TestWandProjectileEntity>().Single();
            Vector3 at = bolt.Position, velocity = bolt.Velocity;
            Assert.Equal(50f, velocity.magnitude, 3);
            world.TickServer(1);
            // The position advances by the pre-drag velocity times one tick, and only then is
            // velocity scaled by the drag factor.
            Assert.True(Vector3.Distance(at + velocity * NetworkGeneral.SecondsPerTick, bolt.Position) < 1e-3f);
            Assert.True(Vector3.Distance(velocity * drag, bolt.Velocity) < 1e-3f);

            // A server-owned pellet arriving with 0.3 s of life falls with gravity and is gone after 6 ticks.
            var pellet = (ShotgunProjectileEntity)ProjectileSpawner.SpawnKind(server, GameEntities.ShotgunProjectile);
            // The pellet starts at height 50 moving 10 along +z with 0.3 s of life; one tick must
            // move it 0.5 in z, matching a 0.05 s tick.
            pellet.InitTransfer(new Vector3(0, 50, 0), new Vector3(0, 0, 10), 0.3f);
            world.TickServer(1);
            Assert.True(Vector3.Distance(new Vector3(0, 50, 0.5f), pellet.Position) < 1e-3f);
            Assert.Equal(10f * drag, pellet.Velocity.z, 3);
            Assert.Equal(-GameGeneral.GRAVITY_ACCELERATION * NetworkGeneral.SecondsPerTick, pellet.Velocity.y, 3);
            // At 0.05 s per tick, 0.3 s of life means the pellet is still alive after 5 ticks and
            // destroyed by 7; the wand bolt fired earlier must still be alive.
            world.TickServer(4);
            Assert.False(pellet.IsDestroyed);
            world.TickServer(2);
            Assert.True(pellet.IsDestroyed);
            Assert.False(bolt.IsDestroyed);
        }
    }
}
