/*
 * Checks climber body parts on both sides of the network: part visuals skinned to the client rigs,
 * parts worn off a live pawn into dropped items, and ragdolls that tear limbs off under strain,
 * burst when a torso is left bare and split a centipede at that torso. Dropped, Ragdolls and
 * MaxHealth read server state, the last through reflection on a private field. CentipedeRagdoll
 * builds a multi-torso ragdoll straight from a seed rather than from a dying pawn.
 */
using System.Linq;
using System.Reflection;
using Code.Shared;
using Code.Shared.Climber;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class ClimberTests
    {
        /// <summary>
        /// Destroyed entities are filtered out, so a picked-up or burst item no longer counts.
        /// </summary>
        private static DroppedItemEntity[] Dropped(TestWorld world, ItemType type) =>
            world.Server.GetEntities<DroppedItemEntity>().Where(d => !d.IsDestroyed && d.ItemType == type).ToArray();

        private static ModularRagdollEntity[] Ragdolls(TestWorld world) =>
            world.Server.GetEntities<ModularRagdollEntity>().Where(r => !r.IsDestroyed).ToArray();

        /// <summary>
        /// Reads MaxHealth from the private _health field declared on BaseRagdollEntity; the call
        /// breaks if that field is renamed or retyped.
        /// </summary>
        private static ushort MaxHealth(ModularRagdollEntity ragdoll) => ((Health)typeof(BaseRagdollEntity)
            .GetField("_health", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ragdoll)).MaxHealth;

        private static ModularRagdollEntity CentipedeRagdoll(TestWorld world, int torsos)
        {
            // Each torso sits one unit above the server root and 0.8 further back along z than the
            // one before: torso 2 is at z −1.6.
            var seed = new ModularRagdollSeed { Layout = ModularRagdollLayout.Centipede, Torsos = torsos, Game = GameType.Climber };
            for (int t = 0; t < torsos; t++)
            {
                seed.TorsoPosition[t] = world.ServerRoot.position + new Vector3(0f, 1f, -0.8f * t);
                seed.TorsoRotation[t] = Quaternion.identity;
                seed.Parts[ModularCentipedeBody.TorsoSlot(t)] = ItemType.ClimberKnightTorso;
                // Only sockets ModularCentipedeBody marks active for this torso count get a part;
                // even socket indices get a left leg, odd ones a right leg.
                for (int s = 0; s < 4; s++)
                    if (ModularCentipedeBody.SocketActive(t, s, torsos))
                        seed.Parts[ModularCentipedeBody.SocketSlot(t, s)] = s % 2 == 0 ? ItemType.ClimberSkeletonLeftLeg : ItemType.ClimberSkeletonRightLeg;
            }
            seed.Parts[ModularCentipedeBody.Head] = ItemType.ClimberSkeletonHead;
            return world.Server.AddEntity<ModularRagdollEntity>(r => r.Initialize(seed));
        }

        // The client rig's skinned part visuals, each bound to bones of the rig named by the object the rig builds.
        private static SkinnedMeshRenderer[] BoundVisuals(GameObject owner, string rigName)
        {
            Transform rig = owner.GetComponentsInChildren<Transform>(true).Single(t => t.name == rigName);
            Transform[] bones = rig.GetComponentsInChildren<Transform>(true);
            SkinnedMeshRenderer[] visuals = rig.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer visual in visuals)
            {
                Assert.NotEmpty(visual.bones);
                // The root bone is appended so it too must lie inside the rig, not just the listed
                // bones.
                Assert.All(visual.bones.Append(visual.rootBone), bone => Assert.Contains(bone, bones));
            }
            return visuals;
        }

        [Fact]
        public void ClientBuildsTheClimberFromTheArmatureAndItsPartsAndPosesItOnThePawn()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Climber));
            var pawn = (ClimberPawn)PawnSpawner.Spawn(world.Server, GameType.Climber);
            world.Tick(3);
            Assert.True(world.Client.TryGetEntityById(pawn, out ClimberPawn replica));
            Assert.Equal(6, BoundVisuals(replica.UnityObject, "ClimberRig").Length);

            // The hips ride at the torso's height above the pawn, and stay there as it falls (no ground yet).
            Transform body = replica.UnityObject.transform;
            Transform hips = body.GetComponentsInChildren<Transform>(true).Single(t => t.name == "mixamorig:Hips");
            Vector3 start = body.position, offset = hips.position - body.position;
            // The hips start over 0.8 above the pawn's origin and within 0.1 of it horizontally.
            Assert.True(offset.y > 0.8f && new Vector2(offset.x, offset.z).magnitude < 0.1f);
            world.Tick(10);
            // Ten more ticks move the body over a unit; the hips' offset must stay within 0.05 of
            // where it started.
            Assert.True((body.position - start).magnitude > 1f);
            Assert.True(Vector3.Distance(offset, hips.position - body.position) < 0.05f);
        }

        [Fact]
        public void CorpsesAndCentipedesWearTheirPartsOnTheClient()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Climber));
            ModularRagdollEntity ragdoll = CentipedeRagdoll(world, 3);
            var centipede = world.Server.AddEntity<ModularCentipedePawn>();
            ModularCentipedeLoadout.Fill(centipede.OwnInventory, 2);
            centipede.SpawnAt(new Vector3(0f, 1f, 5f));
            world.Tick(3);

            // Worn counts the body slots, out of SlotCount, that hold anything other than Empty.
            int Worn(System.Func<int, ItemType> part) => Enumerable.Range(0, ModularCentipedeBody.SlotCount).Count(s => part(s) != ItemType.Empty);
            Assert.True(world.Client.TryGetEntityById(centipede, out ModularCentipedePawn replica));
            Assert.Equal(Worn(centipede.BodyPart), BoundVisuals(replica.UnityObject, "ModularCentipedeRig").Length);
            Assert.Equal(Worn(ragdoll.Part), BoundVisuals(world.ClientRoot.gameObject, "ModularRagdollRig").Length);
        }

        [Fact]
        public void WornPartsComeOffAsItemsAndALostHeadLeavesARagdollOfWhatIsLeft()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Climber));
            var pawn = (ClimberPawn)PawnSpawner.Spawn(world.Server, GameType.Climber);
            InventoryEntity inventory = pawn.OwnInventory;
            world.TickServer(2);
            // Limb indices run two below body slots: the left arm in slot 2 is limb 0, and limb 3
            // is the right leg in slot 5.
            Assert.Equal(ItemType.ClimberKnightLeftArm, pawn.BodyPart(2));
            Assert.Equal(ItemType.ClimberKnightRightLeg, pawn.LimbPart(3));

            ushort durability = inventory.GetSlot(2).durability;
            // One point of wear returns false and lowers the slot's durability by exactly one.
            Assert.False(pawn.WearPart(2, 1, Vector3.up));
            Assert.Equal(durability - 1, inventory.GetSlot(2).durability);
            Assert.True(pawn.LimbExists(0));

            // Wear equal to what is left returns true: the slot empties, only limb 0 goes, and the
            // part drops as one item.
            Assert.True(pawn.WearPart(2, durability, Vector3.up));
            Assert.True(inventory.GetSlot(2).IsEmpty);
            Assert.False(pawn.LimbExists(0));
            Assert.True(pawn.LimbExists(1));
            Assert.Single(Dropped(world, ItemType.ClimberKnightLeftArm));
            // Losing the arm costs a fifth of max health with integer division: a max of 100 would
            // leave 80.
            Assert.Equal(pawn.MaxHealth - pawn.MaxHealth / 5, pawn.RemainingHealth);
            Assert.False(pawn.WearPart(2, 1, Vector3.up));

            // Slot 0 is the head; taking it off kills the pawn outright.
            Assert.True(pawn.WearPart(0, ushort.MaxValue, Vector3.up));
            Assert.True(pawn.IsDead);
            world.TickServer(2);
            // Two server ticks later exactly one ragdoll carries what the pawn still wore, with
            // the head and the lost left arm empty; socket indices 0 to 3 run left arm, right arm,
            // left leg, right leg.
            ModularRagdollEntity ragdoll = Assert.Single(Ragdolls(world));
            Assert.Equal(ItemType.Empty, ragdoll.Part(ModularCentipedeBody.Head));
            Assert.Equal(ItemType.ClimberKnightTorso, ragdoll.Part(ModularCentipedeBody.TorsoSlot(0)));
            Assert.Equal(ItemType.Empty, ragdoll.Part(ModularCentipedeBody.SocketSlot(0, 0)));
            Assert.Equal(ItemType.ClimberKnightRightArm, ragdoll.Part(ModularCentipedeBody.SocketSlot(0, 1)));
            Assert.Equal(ItemType.ClimberKnightLeftLeg, ragdoll.Part(ModularCentipedeBody.SocketSlot(0, 2)));
            Assert.Equal(ItemType.ClimberKnightRightLeg, ragdoll.Part(ModularCentipedeBody.SocketSlot(0, 3)));
        }

        [Fact]
        public void StrainedRagdollLimbsTearIntoItemsAndABareTorsoBursts()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Climber));
            var pawn = (ClimberPawn)PawnSpawner.Spawn(world.Server, GameType.Climber);
            InventoryEntity inventory = pawn.OwnInventory;
            world.TickServer(2);
            pawn.WearPart(0, ushort.MaxValue, Vector3.up);
            world.TickServer(2);
            ModularRagdollEntity ragdoll = Assert.Single(Ragdolls(world));

            // A right-arm pull short of the tear keeps it; past it the arm and its inventory slot go.
            byte rightArm = (byte)(ModularCentipedeBody.SocketSlot(0, 1) * 2);
            // Strain adds up: one pull of 100 leaves the arm on and a second tears it, so the tear
            // lies above 100 and at most 200.
            ragdoll.Strain(rightArm, 100f);
            Assert.Equal(ItemType.ClimberKnightRightArm, ragdoll.Part(ModularCentipedeBody.SocketSlot(0, 1)));
            ragdoll.Strain(rightArm, 100f);
            Assert.Equal(ItemType.Empty, ragdoll.Part(ModularCentipedeBody.SocketSlot(0, 1)));
            // The ragdoll's parts stay tied to the pawn's inventory: the torn arm empties slot 3,
            // while slot 4 keeps the left leg.
            Assert.True(inventory.GetSlot(3).IsEmpty);
            Assert.Single(Dropped(world, ItemType.ClimberKnightRightArm));
            Assert.Equal(ItemType.ClimberKnightLeftLeg, inventory.GetSlot(4).itemType);

            // The torso is a body, not an appendage; the last limb off leaves it bare and it bursts.
            ragdoll.Strain((byte)(ModularCentipedeBody.TorsoSlot(0) * 2), 1000f);
            Assert.Equal(ItemType.ClimberKnightTorso, ragdoll.Part(ModularCentipedeBody.TorsoSlot(0)));
            ragdoll.Strain((byte)(ModularCentipedeBody.SocketSlot(0, 0) * 2), 1000f);
            // This left leg is pulled through the odd byte, twice the slot plus one, and it comes
            // off just as well.
            ragdoll.Strain((byte)(ModularCentipedeBody.SocketSlot(0, 2) * 2 + 1), 1000f);
            Assert.False(ragdoll.IsDestroyed);
            ragdoll.Strain((byte)(ModularCentipedeBody.SocketSlot(0, 3) * 2), 1000f);
            // The last limb gone bursts the ragdoll: it is destroyed, torso and right leg drop as
            // items, and inventory slot 1, the torso's, empties.
            Assert.True(ragdoll.IsDestroyed);
            Assert.Single(Dropped(world, ItemType.ClimberKnightTorso));
            Assert.Single(Dropped(world, ItemType.ClimberKnightRightLeg));
            Assert.True(inventory.GetSlot(1).IsEmpty);
        }

        [Fact]
        public void CentipedeRagdollHangsLegsFromItsLastTorsoAndSplitsAtABareOne()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Climber));
            ModularRagdollEntity ragdoll = CentipedeRagdoll(world, 3);
            world.TickServer(1);

            Transform[] pieces = world.ServerRoot.GetComponentsInChildren<Transform>(true);
            Transform lastTorso = pieces.Single(p => p.name == "Torso2");
            foreach (string leg in new[] { "Limb12Upper", "Limb13Upper" })
            {
                // Each of these leg pieces has a single CharacterJoint, connected to the Rigidbody
                // of Torso2, the last of the three.
                CharacterJoint joint = Assert.Single(pieces.Single(p => p.name == leg).GetComponents<CharacterJoint>());
                Assert.Same(lastTorso.GetComponent<Rigidbody>(), joint.connectedBody);
            }

            // Torso 1 has two arm sockets; with both torn it bursts and torso 2 leaves with the legs.
            ragdoll.Strain((byte)(ModularCentipedeBody.SocketSlot(1, 0) * 2), 1000f);
            ragdoll.Strain((byte)(ModularCentipedeBody.SocketSlot(1, 1) * 2), 1000f);
            // The ragdoll survives, keeping only torso 0; torsos 1 and 2 are empty on it.
            Assert.False(ragdoll.IsDestroyed);
            Assert.Equal(ItemType.Empty, ragdoll.Part(ModularCentipedeBody.TorsoSlot(1)));
            Assert.Equal(ItemType.Empty, ragdoll.Part(ModularCentipedeBody.TorsoSlot(2)));
            Assert.Equal(ItemType.ClimberKnightTorso, ragdoll.Part(ModularCentipedeBody.TorsoSlot(0)));
            Assert.Equal(ItemType.ClimberSkeletonLeftLeg, ragdoll.Part(ModularCentipedeBody.SocketSlot(0, 0)));

            // Torso 2 becomes a new, headless ragdoll of one torso carrying both rear legs in
            // sockets 2 and 3.
            ModularRagdollEntity tail = Assert.Single(Ragdolls(world).Where(r => r != ragdoll));
            Assert.Equal(1, tail.Torsos);
            Assert.Equal(ItemType.ClimberKnightTorso, tail.Part(ModularCentipedeBody.TorsoSlot(0)));
            Assert.Equal(ItemType.ClimberSkeletonLeftLeg, tail.Part(ModularCentipedeBody.SocketSlot(0, 2)));
            Assert.Equal(ItemType.ClimberSkeletonRightLeg, tail.Part(ModularCentipedeBody.SocketSlot(0, 3)));
            Assert.Equal(ItemType.Empty, tail.Part(ModularCentipedeBody.Head));
            // The health cap follows the torsos left: one torso here gives 100.
            Assert.Equal(100, MaxHealth(ragdoll));

            // A bare last torso bursts with nothing beyond it to split off; the health cap still drops to the torsos left.
            ModularRagdollEntity whole = CentipedeRagdoll(world, 3);
            world.TickServer(1);
            for (int socket = 0; socket < 4; socket++)
                whole.Strain((byte)(ModularCentipedeBody.SocketSlot(2, socket) * 2), 1000f);
            Assert.Equal(ItemType.Empty, whole.Part(ModularCentipedeBody.TorsoSlot(2)));
            // Two torsos remain, so the cap is 200, 100 per torso.
            Assert.Equal(200, MaxHealth(whole));
        }
    }
}
