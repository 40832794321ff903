using System.Collections.Generic;
using Code.Shared;
using LiteEntitySystem;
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
            Assert.Equal(0, inventory.TryAddItem(ItemType.KothHealthPotion, 40));
            world.Tick(3);

            Assert.Equal(ServerDirectory.IdOf(GameType.Halls), world.Client.GetSingleton<UnityPhysicsManager>().ServerId);
            Assert.True(world.Client.TryGetEntityById(inventory, out InventoryEntity replica));
            Assert.Equal(InventoryPresetType.KothChest, replica.Preset);
            Assert.Equal(inventory.SlotCount, replica.SlotCount);
            Assert.Equal(32, replica.GetSlot(0).stackSize);
            Assert.Equal(8, replica.GetSlot(1).stackSize);
            Assert.Equal(ItemType.KothHealthPotion, replica.GetSlot(1).itemType);

            var changed = new List<int>();
            replica.OnSlotChanged += changed.Add;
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
            Assert.Equal(0, replica.SlotCount);

            world.Server.ToggleSyncGroup(world.Player, inventory, SyncGroup.SyncGroup1, true);
            world.Tick(2);
            Assert.Equal(InventoryPresetType.KothChest, replica.Preset);
            Assert.Equal(ItemType.KothShotgun, replica.GetSlot(0).itemType);
        }
    }
}
