/*
 * Drives the client UI the way a player would: simulated key presses stepped through EngineLoop,
 * button onClick invocations, and pointer drag events on inventory slots. Private fields and the
 * private NotifyGameTypeChanged are reached by reflection. Each test instance builds a Koth world
 * with one server controller driving a spawned pawn, and points persistent data at a temp folder
 * with the cached settings cleared. Dispose switches the game to Halls, destroys every pawn and
 * ticks. It then destroys the UI and world, clears binding overrides, restores the data path and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Code.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    // The client's views of the local pawn, as UIManager loads the shipped prefabs: layers, escape menu rebinding,
    // inventory panels with drag and drop, the hotbar.
    public class ClientUITests : IDisposable
    {
        private const string DataPathVariable = "UNITY_PERSISTENT_DATA_PATH";
        private static readonly FieldInfo CurrentSettings =
            typeof(ClientSettings).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static);

        private readonly string _previousDataPath = Environment.GetEnvironmentVariable(DataPathVariable);
        private readonly string _dataPath = Path.Combine(Path.GetTempPath(), "ww-ui-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The canvas with UIManager exists before the world and pawn, so the UI is in place when
        /// the pawn first reaches the client.
        /// </summary>
        private readonly GameObject _ui = new GameObject("UI", typeof(Canvas), typeof(UIManager));
        private readonly TestWorld _world = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
        private readonly BasePlayablePawnLogic _pawn;
        private readonly BasePawnController _controller;

        public ClientUITests()
        {
            Environment.SetEnvironmentVariable(DataPathVariable, _dataPath);
            CurrentSettings.SetValue(null, null);
            _controller = _world.Server.AddController<BasePawnController>(_world.Player);
            // An empty relay queue: the controller receives no player input packets.
            _controller.AttachInputRelay(new Queue<PlayerInputPacket>());
            _pawn = PawnSpawner.Spawn(_world.Server, GameType.Koth);
            _controller.ResumeControl(_pawn);
            // Three ticks let the spawned pawn and its control reach the client and the UI.
            _world.Tick(3);
        }

        public void Dispose()
        {
            EnterGame(GameType.Halls);
            // Copied to an array first, because destroying pawns would change the sequence being
            // enumerated.
            foreach (BasePlayablePawnLogic pawn in _world.Server.GetEntities<BasePlayablePawnLogic>().ToArray())
                pawn.Destroy();
            _world.Tick(2);
            Object.DestroyImmediate(_ui);
            _world.Dispose();
            InputReader.Asset.RemoveAllBindingOverrides();
            Environment.SetEnvironmentVariable(DataPathVariable, _previousDataPath);
            CurrentSettings.SetValue(null, null);
            if (Directory.Exists(_dataPath))
                Directory.Delete(_dataPath, true);
        }

        /// <summary>
        /// Calls the dispatcher's private game-change notification, as if the local client had
        /// entered that game.
        /// </summary>
        private static void EnterGame(GameType game) => typeof(LocalPawnEventDispatcher)
            .GetMethod("NotifyGameTypeChanged", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { game });

        private static T Get<T>(Component component, string field) => (T)component.GetType()
            .GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(component);

        /// <summary>
        /// The true argument includes inactive children, so views of hidden layers are found too.
        /// </summary>
        private T View<T>() where T : Component => _ui.GetComponentInChildren<T>(true);

        /// <summary>
        /// Press and release each get their own 60 Hz frame, so the UI sees one key-down edge per
        /// call.
        /// </summary>
        private static void Press(string key)
        {
            var control = (UnityEngine.InputSystem.Controls.ButtonControl)Keyboard.current[key];
            control.SetPressed(true);
            EngineLoop.Step(1f / 60f);
            control.SetPressed(false);
            EngineLoop.Step(1f / 60f);
        }

        /// <summary>
        /// The expected arrays below follow this order: Koth HUD, Koth escape menu, Koth inventory,
        /// Climber HUD.
        /// </summary>
        private static bool[] Open() => new[]
        {
            UIManager.GetLayerEnabled(UILayerName.KothHud), UIManager.GetLayerEnabled(UILayerName.KothEscapeMenu),
            UIManager.GetLayerEnabled(UILayerName.KothInventory), UIManager.GetLayerEnabled(UILayerName.ClimberHud),
        };

        [Fact]
        public void EscapeClosesTheHighestOpenLayerThenReopensTheEscapeMenu()
        {
            var fullscreenChanges = new List<bool>();
            UIManager.OnFullscreenLayerVisibilityChanged += fullscreenChanges.Add;
            Assert.Equal(new[] { true, false, false, false }, Open());

            Press("escape");
            Assert.Equal(new[] { true, true, false, false }, Open());
            UIManager.SetLayerEnabled(UILayerName.KothInventory, true);
            Assert.Equal(new[] { true, true, true, false }, Open());

            // Escape closes only the highest open layer, the inventory; the escape menu stays
            // open.
            Press("escape");
            Assert.Equal(new[] { true, true, false, false }, Open());
            Assert.True(UIManager.AnyFullscreenLayerOpen);
            Press("escape");
            Assert.Equal(new[] { true, false, false, false }, Open());
            UIManager.OnFullscreenLayerVisibilityChanged -= fullscreenChanges.Add;
            // The event reports only changes in whether any fullscreen layer is open: the four
            // openings and closings above fire it twice, true then false.
            Assert.Equal(new[] { true, false }, fullscreenChanges);

            UIManager.SetLayerEnabled(UILayerName.KothInventory, true);
            EnterGame(GameType.Climber);
            // Entering Climber turns off every Koth layer, including the inventory left open
            // above, and shows only the Climber HUD.
            Assert.Equal(new[] { false, false, false, true }, Open());
            Press("escape");
            // In Climber, escape changes none of these four layers.
            Assert.Equal(new[] { false, false, false, true }, Open());
        }

        [Fact]
        public void EscapeMenuRebindsOnlyThePawnsControlsAndEscapeJustCancelsTheCapture()
        {
            Press("escape");
            var menu = View<EscapeMenu>();
            BindingRowUI Row(string action) => menu.GetComponentsInChildren<BindingRowUI>(true).FirstOrDefault(r => r.name == action);
            // Text 1 on a row is the binding's display name and text 0 the action's name.
            string Label(string action, int label = 1) => Row(action).GetComponentsInChildren<TMP_Text>(true)[label].text;

            Assert.True(Get<GameObject>(menu, "_audioTab").activeSelf);
            Assert.Equal("Koth controls", Get<TMP_Text>(menu, "_controlsHeading").text);
            Assert.Equal("Space", Label("Jump"));
            Assert.Equal("Push To Talk", Label("PushToTalk", 0));
            Assert.NotNull(Row("Inventory"));
            // Grip and look actions get no rebinding row.
            Assert.Null(Row("GripLeftHand"));
            Assert.Null(Row("Look"));

            Row("Jump").GetComponentInChildren<Button>(true).onClick.Invoke();
            Assert.Equal("press a key...", Label("Jump"));
            // While a key capture is waiting, escape only cancels it: the old binding stays and
            // the menu remains open.
            Press("escape");
            Assert.Equal("Space", Label("Jump"));
            Assert.True(UIManager.GetLayerEnabled(UILayerName.KothEscapeMenu));

            Row("Jump").GetComponentInChildren<Button>(true).onClick.Invoke();
            Press("k");
            Assert.Equal("K", Label("Jump"));
            Assert.Contains("<Keyboard>/k", ClientSettings.Current.BindingsFor(GameType.Koth));
            // The new binding is saved under Koth; Climber's stored bindings stay empty.
            Assert.True(string.IsNullOrEmpty(ClientSettings.Current.BindingsFor(GameType.Climber)));
            Press("escape");
            Assert.False(UIManager.GetLayerEnabled(UILayerName.KothEscapeMenu));
        }

        [Fact]
        public void DraggingASlotOntoAnotherTransfersItAndOutsideThePanelDropsIt()
        {
            ChestEntity chest = _world.Server.AddEntity<ChestEntity>(
                c => c.Initialize(_pawn.RawPosition + Vector3.forward, Quaternion.identity, Vector3.one));
            // The chest's items are held by a separate inventory entity, looked up by the chest's
            // reference.
            _world.Server.TryGetEntityById(chest.InventoryRef, out InventoryEntity loot);
            loot.TryAddItem(ItemType.KothHealthPotion, 5);
            // Nothing holds the pawn up in the stand-in's physics: the chest keeps within its reach.
            void Tick()
            {
                chest.Position = _pawn.RawPosition + Vector3.forward;
                _world.Tick(3);
            }
            // Interacting opens the inventory layer with two panels, the pawn's own (slots 0 to
            // 23) first and the chest's (18 slots) second.
            chest.Interact(_pawn);
            Tick();

            Assert.True(UIManager.GetLayerEnabled(UILayerName.KothInventory));
            InventoryPanel[] panels = _ui.GetComponentsInChildren<InventoryPanel>();
            BaseInventorySlotUI[] ownSlots = panels[0].GetComponentsInChildren<BaseInventorySlotUI>();
            BaseInventorySlotUI[] chestSlots = panels[1].GetComponentsInChildren<BaseInventorySlotUI>();
            Assert.Equal(Enumerable.Range(0, 24), ownSlots.Select(s => s.InventoryIndex));
            Assert.Equal(18, chestSlots.Length);
            string Count(BaseInventorySlotUI slot) => slot.GetComponentInChildren<TMP_Text>().text;
            // An empty slot shows an empty count label.
            Assert.Equal(("5", ""), (Count(chestSlots[0]), Count(ownSlots[5])));

            // Begins on the source, drops on the target when there is one, and ends with the
            // raycast hit where the pointer was released; that hit decides whether the item is
            // dropped into the world.
            void Drag(BaseInventorySlotUI from, BaseInventorySlotUI onto, GameObject releasedOver)
            {
                var pointer = new PointerEventData();
                from.OnBeginDrag(pointer);
                onto?.OnDrop(pointer);
                pointer.pointerCurrentRaycast = new RaycastResult { gameObject = releasedOver };
                from.OnEndDrag(pointer);
                Tick();
            }

            // Released over the target slot, the whole stack of 5 moves from chest slot 0 to own
            // slot 5.
            Drag(chestSlots[0], ownSlots[5], ownSlots[5].gameObject);
            Assert.Equal(new ItemStack(ItemType.KothHealthPotion, 5), _pawn.OwnInventory.GetSlot(5));
            Assert.True(loot.GetSlot(0).IsEmpty);
            Assert.Equal(("", "5"), (Count(chestSlots[0]), Count(ownSlots[5])));

            // With no drop target but released over the panel itself, nothing moves and no item is
            // dropped.
            Drag(ownSlots[5], null, panels[0].GetComponentInChildren<InventorySectionView>().gameObject);
            Assert.Equal(5, _pawn.OwnInventory.GetSlot(5).stackSize);
            Assert.Empty(_world.Server.GetEntities<DroppedItemEntity>());

            // Released over nothing, the stack leaves the inventory as a single dropped item
            // entity holding all 5.
            Drag(ownSlots[5], null, null);
            Assert.Equal(new ItemStack(ItemType.KothHealthPotion, 5), Assert.Single(_world.Server.GetEntities<DroppedItemEntity>()).Stack);
            Assert.Equal("", Count(ownSlots[5]));
        }

        [Fact]
        public void HotbarRebindsToEachNewLocalPawnInAGridSizedToItsSlotsAndHidesUnderAFullscreenLayer()
        {
            Assert.NotNull(View<CrosshairUI>());
            var view = View<HotbarUIElement>().GetComponentInChildren<InventorySectionView>();
            BaseInventorySlotUI[] slots = view.GetComponentsInChildren<BaseInventorySlotUI>();
            // Six hotbar slots, indices 0 to 5, all bound to the pawn's inventory.
            Assert.Equal(Enumerable.Range(0, 6), slots.Select(s => s.InventoryIndex));
            Assert.All(slots, s => Assert.Equal(_pawn.InventoryRef, s.InventoryReference));
            // six columns across the grid's 360 x 60: square cells of 60
            Assert.Equal(new Vector2(60f, 60f), view.GetComponentInChildren<GridLayoutGroup>().cellSize);

            _pawn.Destroy();
            _world.Tick(2);
            // Once the pawn is gone the hotbar has no slots.
            Assert.Empty(view.GetComponentsInChildren<BaseInventorySlotUI>());

            BasePlayablePawnLogic next = PawnSpawner.Spawn(_world.Server, GameType.Koth);
            _controller.ResumeControl(next);
            _world.Tick(3);
            slots = view.GetComponentsInChildren<BaseInventorySlotUI>();
            Assert.Equal(6, slots.Length);
            // A newly controlled pawn gets a fresh set of six slots bound to its own inventory.
            Assert.All(slots, s => Assert.Equal(next.InventoryRef, s.InventoryReference));

            UIManager.SetLayerEnabled(UILayerName.KothInventory, true);
            // A fullscreen layer hides the hotbar, and closing it shows the hotbar again.
            Assert.False(view.gameObject.activeSelf);
            UIManager.SetLayerEnabled(UILayerName.KothInventory, false);
            Assert.True(view.gameObject.activeSelf);
        }
    }
}
