/*
 * Checks what the server's state looks like on a joined client after ticks of the test world. It
 * covers inventory contents and slot-change events, private inventories that show their content
 * only once a sync group is enabled for the player, and a spawned pawn's position. It also covers
 * noclip audio and impact marks that skip the client controlling the shooter.
 */
using System.Collections.Generic;
using Code.Shared;
using LiteEntitySystem;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace Game.Tests
{
    public class EntitySyncTests
    {
        [Fact]
        public void InventoryFilledOnServerReachesTheJoinedClient()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Halls));
            InventoryEntity inventory = world.Server.AddEntity<InventoryEntity>(e => e.Initialize(InventoryPresetType.KothChest));
            // TryAddItem returns 0 and the 40 potions fill 32 into slot 0 and 8 into slot 1, so 32
            // is the stack cap.
            Assert.Equal(0, inventory.TryAddItem(ItemType.KothHealthPotion, 40));
            world.Tick(3);

            // The client's physics manager carries the server id that TestWorld was built with.
            Assert.Equal(ServerDirectory.IdOf(GameType.Halls), world.Client.GetSingleton<UnityPhysicsManager>().ServerId);
            Assert.True(world.Client.TryGetEntityById(inventory, out InventoryEntity replica));
            Assert.Equal(InventoryPresetType.KothChest, replica.Preset);
            Assert.Equal(inventory.SlotCount, replica.SlotCount);
            Assert.Equal(32, replica.GetSlot(0).stackSize);
            Assert.Equal(8, replica.GetSlot(1).stackSize);
            Assert.Equal(ItemType.KothHealthPotion, replica.GetSlot(1).itemType);

            var changed = new List<int>();
            replica.OnSlotChanged += changed.Add;
            // Moving 3 from slot 1 to slot 5 raises OnSlotChanged on the replica once per slot,
            // source first: 8 becomes 5, and slot 5 gets 3.
            InventoryEntity.Transfer(inventory, 1, inventory, 5, 3);
            world.Tick(2);
            Assert.Equal(new[] { 1, 5 }, changed);
            Assert.Equal(5, replica.GetSlot(1).stackSize);
            Assert.Equal(3, replica.GetSlot(5).stackSize);
        }

        [Fact]
        public void PrivateInventoryReachesOnlyThePlayersItIsOpenedTo()
        {
            using var world = new TestWorld();
            InventoryEntity inventory = world.Server.AddEntity<InventoryEntity>(e => e.Initialize(InventoryPresetType.KothChest));
            world.Server.GetSingleton<InventoryAccessManager>().MakePrivate(inventory);
            inventory.TryAddItem(ItemType.KothShotgun, 1);
            world.Tick(3);

            Assert.True(world.Client.TryGetEntityById(inventory, out InventoryEntity replica));
            // While private, the replica exists but shows no slots at all.
            Assert.Equal(0, replica.SlotCount);

            // Enabling SyncGroup1 for this player is what sends the preset and contents.
            world.Server.ToggleSyncGroup(world.Player, inventory, SyncGroup.SyncGroup1, true);
            world.Tick(2);
            Assert.Equal(InventoryPresetType.KothChest, replica.Preset);
            Assert.Equal(ItemType.KothShotgun, replica.GetSlot(0).itemType);
        }

        [Fact]
        public void PawnIsDrawnOnTheJoiningClientWhereTheServerPutIt()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
            BasePlayablePawnLogic pawn = PawnSpawner.Spawn(world.Server, GameType.Koth);
            world.Tick();

            Assert.True(world.Client.TryGetEntityById(pawn, out BasePlayablePawnLogic replica));
            // The replica's Position equals the server's RawPosition after a single tick.
            Assert.Equal(pawn.RawPosition, replica.Position);
        }

        [Fact]
        public void NoclipToggledOnTheServerStartsTheNoclipMusicSourceOnTheClientsPawn()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
            BasePawnController controller = world.RelayedController(out Queue<PlayerInputPacket> relay);
            BasePlayablePawnLogic pawn = PawnSpawner.Spawn(world.Server, GameType.Koth);
            controller.ResumeControl(pawn);
            world.Tick(2);
            Assert.True(world.Client.TryGetEntityById(pawn, out BasePlayablePawnLogic replica));
            // No AudioSource exists on the replica before noclip.
            Assert.Null(replica.UnityObject.GetComponent<AudioSource>());

            // The click carries the pawn's current look along with the noclip key.
            relay.Enqueue(new PlayerInputPacket { clickedKeys = GameKeys.Noclip, look = pawn.RawLook });
            world.TickServer(1, relay);
            world.Tick(2);
            Assert.NotNull(replica.UnityObject.GetComponent<AudioSource>());
            // Destroying the pawn and ticking before the world is disposed keeps the client from
            // still treating it as its local pawn.
            pawn.Destroy();
            world.Tick(2);
        }

        [Fact]
        public void ImpactMarkReachesTheClientOnlyWhenItDidNotPlaceItItself()
        {
            using var world = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
            BasePlayablePawnLogic pawn = PawnSpawner.Spawn(world.Server, GameType.Koth);
            HeldItemEntity item = world.Server.AddEntity<HeldItemEntity>(pawn, h => h.SetInitialHeldItemType(HeldItemType.Shotgun));
            world.Tick(2);

            item.PlaceNetworkedMark(SurfaceMark.BulletHole, new Vector3(1, 2, 3), Vector3.up);
            world.Tick(2);
            DecalProjector mark = Assert.Single(world.ClientRoot.GetComponentsInChildren<DecalProjector>());
            // With an up normal the decal lands 0.15 above the hit point: y 2 becomes 2.15, offset
            // from the client root.
            Assert.Equal(world.ClientRoot.position + new Vector3(1, 2.15f, 3), mark.transform.position);

            // Once the joined player controls the pawn, its own client places marks itself, so the
            // networked one is not sent and the count stays one.
            world.RelayedController(out _).ResumeControl(pawn);
            world.Tick(2);
            item.PlaceNetworkedMark(SurfaceMark.BulletHole, new Vector3(4, 2, 3), Vector3.up);
            world.Tick(2);
            Assert.Single(world.ClientRoot.GetComponentsInChildren<DecalProjector>());
            pawn.Destroy();
            world.Tick(2);
        }
    }
}
