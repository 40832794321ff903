using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Code.Shared;
using Code.Shared.Climber;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    // The client's views of the local pawn: escape menu rebinding, inventory panels with drag and drop, the hotbar.
    public class ClientUITests : IDisposable
    {
        private const string DataPathVariable = "UNITY_PERSISTENT_DATA_PATH";
        private static readonly FieldInfo CurrentSettings =
            typeof(ClientSettings).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static);

        private readonly string _previousDataPath = Environment.GetEnvironmentVariable(DataPathVariable);
        private readonly string _dataPath = Path.Combine(Path.GetTempPath(), "ww-ui-" + Guid.NewGuid().ToString("N"));
        private readonly List<Object> _made = new List<Object>();
        private readonly TestWorld _world = new TestWorld(ServerDirectory.IdOf(GameType.Koth));
        private readonly BasePlayablePawnLogic _pawn;
        private readonly BasePawnController _controller;

        public ClientUITests()
        {
            Environment.SetEnvironmentVariable(DataPathVariable, _dataPath);
            CurrentSettings.SetValue(null, null);
            _made.Add(new GameObject("UI", typeof(Canvas), typeof(UIManager)));
            _controller = _world.Server.AddController<BasePawnController>(_world.Player);
            _controller.AttachInputRelay(new Queue<PlayerInputPacket>());
            _pawn = PawnSpawner.Spawn(_world.Server, GameType.Koth);
            _controller.ResumeControl(_pawn);
            _world.Tick(3);
        }

        public void Dispose()
        {
            foreach (BasePlayablePawnLogic pawn in _world.Server.GetEntities<BasePlayablePawnLogic>().ToArray())
                pawn.Destroy();
            _world.Tick(2);
            foreach (Object made in _made)
                Object.DestroyImmediate(made);
            typeof(LocalPawnEventDispatcher).GetMethod("NotifyGameTypeChanged", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { GameType.Halls });
            _world.Dispose();
            InputReader.Asset.RemoveAllBindingOverrides();
            Environment.SetEnvironmentVariable(DataPathVariable, _previousDataPath);
            CurrentSettings.SetValue(null, null);
            if (Directory.Exists(_dataPath))
                Directory.Delete(_dataPath, true);
        }

        // What a prefab's inspector holds: a serialized field set to a value.
        private static T Set<T>(T component, string field, object value) where T : Component
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (info == null)
                    continue;
                info.SetValue(component, value);
                return component;
            }
            throw new MissingFieldException(component.GetType().Name, field);
        }

        private static T Get<T>(Component component, string field) => (T)component.GetType()
            .GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(component);

        private GameObject Make(string name, Transform parent = null, params Type[] components)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            go.transform.SetParent(parent, false);
            if (parent == null)
                _made.Add(go);
            return go;
        }

        // A slot prefab as the panels use it: the climber's slot view with a stack count.
        private GameObject SlotPrefab()
        {
            GameObject slot = Make("Slot", null, typeof(ClimberInventorySlotUI));
            Set(slot.GetComponent<ClimberInventorySlotUI>(), "_countText", Make("Count", slot.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>());
            return slot;
        }

        private static void Press(string key)
        {
            var control = (UnityEngine.InputSystem.Controls.ButtonControl)Keyboard.current[key];
            control.SetPressed(true);
            EngineLoop.Step(1f / 60f);
            control.SetPressed(false);
            EngineLoop.Step(1f / 60f);
        }

        [Fact]
        public void EscapeMenuRebindsOnlyThePawnsControlsAndEscapeJustCancelsTheCapture()
        {
            GameObject menuObject = Make("EscapeMenu");
            EscapeMenu menu = menuObject.AddComponent<EscapeMenu>();
            foreach (FieldInfo field in typeof(EscapeMenu).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (!field.IsDefined(typeof(SerializeField)) || field.FieldType == typeof(BindingRowUI))
                    continue;
                GameObject child = Make(field.Name, menuObject.transform);
                field.SetValue(menu, field.FieldType == typeof(GameObject) ? child
                    : field.FieldType == typeof(RectTransform) ? child.transform
                    : child.AddComponent(field.FieldType == typeof(TMP_Text) ? typeof(TextMeshProUGUI) : field.FieldType));
            }
            GameObject rowPrefab = Make("Row", null, typeof(BindingRowUI));
            var prefabRow = rowPrefab.GetComponent<BindingRowUI>();
            Set(prefabRow, "_actionLabel", Make("Action", rowPrefab.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>());
            Set(prefabRow, "_bindingLabel", Make("Binding", rowPrefab.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>());
            Set(prefabRow, "_rebindButton", Make("Rebind", rowPrefab.transform, typeof(Button)).GetComponent<Button>());
            Set(menu, "_bindingRowPrefab", prefabRow);
            var rows = Get<RectTransform>(menu, "_bindingRows");
            BindingRowUI Row(string action) => rows.Find(action)?.GetComponent<BindingRowUI>();
            string Label(string action) => Get<TMP_Text>(Row(action), "_bindingLabel").text;

            menu.Show();
            Assert.Equal("Koth controls", Get<TMP_Text>(menu, "_controlsHeading").text);
            Assert.Equal("Space", Label("Jump"));
            Assert.Equal("Push To Talk", Get<TMP_Text>(Row("PushToTalk"), "_actionLabel").text);
            Assert.NotNull(Row("Inventory"));
            Assert.Null(Row("GripLeftHand"));
            Assert.Null(Row("Look"));

            Get<Button>(Row("Jump"), "_rebindButton").onClick.Invoke();
            Assert.Equal("press a key...", Label("Jump"));
            Press("escape");
            Assert.Equal("Space", Label("Jump"));
            Assert.False(UIManager.GetLayerEnabled(UILayerName.KothEscapeMenu));

            Get<Button>(Row("Jump"), "_rebindButton").onClick.Invoke();
            Press("k");
            Assert.Equal("K", Label("Jump"));
            Assert.Contains("<Keyboard>/k", ClientSettings.Current.BindingsFor(GameType.Koth));
            Assert.True(string.IsNullOrEmpty(ClientSettings.Current.BindingsFor(GameType.Climber)));
            menu.Hide();
        }

        // The placeholder the addressable key loads, made into a panel prefab with one section view.
        private void PanelPrefab(AddressableName key, GameObject slotPrefab)
        {
            GameObject prefab = AddressableCache.GetAssetSync(key);
            GameObject view = Make("Section", prefab.transform, typeof(InventorySectionView));
            Set(view.GetComponent<InventorySectionView>(), "_slotPrefab", slotPrefab);
            _made.Add(view);
            _made.Add(Set(prefab.AddComponent<InventoryPanel>(), "_sectionViews", new[] { view.GetComponent<InventorySectionView>() }));
        }

        [Fact]
        public void DraggingASlotOntoAnotherTransfersItAndOutsideThePanelDropsIt()
        {
            GameObject slotPrefab = SlotPrefab();
            PanelPrefab(AddressableName.Koth__UI__InventoryPanel__Player, slotPrefab);
            PanelPrefab(AddressableName.Koth__UI__InventoryPanel__Chest, slotPrefab);
            ChestEntity chest = _world.Server.AddEntity<ChestEntity>(
                c => c.Initialize(_pawn.RawPosition + Vector3.forward, Quaternion.identity, Vector3.one));
            _world.Server.TryGetEntityById(chest.InventoryRef, out InventoryEntity loot);
            loot.TryAddItem(ItemType.KothHealthPotion, 5);
            chest.Interact(_pawn);
            _world.Tick(3);

            GameObject uiObject = Make("Inventory", null, typeof(InventoryUIManager));
            var ui = uiObject.GetComponent<InventoryUIManager>();
            Transform own = Make("Own", uiObject.transform).transform;
            Transform external = Make("External", uiObject.transform).transform;
            Set(Set(ui, "_ownContainer", own), "_externalContainer", external);
            LocalPawnEventDispatcher.CurrentPawn.SetPendingExternalInventory(chest.InventoryRef);
            ui.Show();
            EngineLoop.Step(1f / 60f);
            BaseInventorySlotUI[] ownSlots = own.GetComponentsInChildren<BaseInventorySlotUI>();
            BaseInventorySlotUI[] chestSlots = external.GetComponentsInChildren<BaseInventorySlotUI>();
            Assert.Equal(Enumerable.Range(0, 6), ownSlots.Select(s => s.InventoryIndex));
            Assert.Equal(18, chestSlots.Length);
            string Count(BaseInventorySlotUI slot) => slot.GetComponentInChildren<TMP_Text>().text;
            Assert.Equal(("5", ""), (Count(chestSlots[0]), Count(ownSlots[5])));

            void Drag(BaseInventorySlotUI from, BaseInventorySlotUI onto, GameObject releasedOver)
            {
                var pointer = new PointerEventData();
                from.OnBeginDrag(pointer);
                onto?.OnDrop(pointer);
                pointer.pointerCurrentRaycast = new RaycastResult { gameObject = releasedOver };
                from.OnEndDrag(pointer);
                _world.Tick(3);
            }

            Drag(chestSlots[0], ownSlots[5], ownSlots[5].gameObject);
            Assert.Equal(new ItemStack(ItemType.KothHealthPotion, 5), _pawn.OwnInventory.GetSlot(5));
            Assert.True(loot.GetSlot(0).IsEmpty);
            Assert.Equal(("", "5"), (Count(chestSlots[0]), Count(ownSlots[5])));

            Drag(ownSlots[5], null, own.GetComponentInChildren<InventorySectionView>().gameObject);
            Assert.Equal(5, _pawn.OwnInventory.GetSlot(5).stackSize);
            Assert.Empty(_world.Server.GetEntities<DroppedItemEntity>());

            Drag(ownSlots[5], null, null);
            Assert.Equal(new ItemStack(ItemType.KothHealthPotion, 5), Assert.Single(_world.Server.GetEntities<DroppedItemEntity>()).Stack);
            Assert.Equal("", Count(ownSlots[5]));
            ui.Hide();
        }

        [Fact]
        public void HotbarRebindsToEachNewLocalPawnInAGridSizedToItsSlotsAndHidesUnderAFullscreenLayer()
        {
            GameObject hotbar = Make("Hotbar");
            hotbar.SetActive(false);
            GameObject view = Make("HotbarView", hotbar.transform, typeof(InventorySectionView));
            GameObject grid = Make("Grid", view.transform, typeof(GridLayoutGroup));
            var layout = grid.GetComponent<GridLayoutGroup>();
            layout.padding = new RectOffset { left = 10, right = 10, top = 5, bottom = 5 };
            layout.spacing = new Vector2(5f, 5f);
            ((RectTransform)grid.transform).sizeDelta = new Vector2(300f, 150f);
            Set(grid.AddComponent<FlexibleGridLayout>(), "_columns", 3);
            Set(Set(view.GetComponent<InventorySectionView>(), "_slotPrefab", SlotPrefab()), "_slotContainer", grid.transform);
            Set(hotbar.AddComponent<HotbarUIElement>(), "_hotbarView", view.GetComponent<InventorySectionView>());
            hotbar.SetActive(true);

            BaseInventorySlotUI[] slots = grid.GetComponentsInChildren<BaseInventorySlotUI>();
            Assert.Equal(Enumerable.Range(0, 6), slots.Select(s => s.InventoryIndex));
            Assert.All(slots, s => Assert.Equal(_pawn.InventoryRef, s.InventoryReference));
            // 3 columns of (300 - 20 - 2 * 5) / 3 = 90, 2 rows of (150 - 10 - 5) / 2 = 67.5: square cells of the smaller
            Assert.Equal(new Vector2(67.5f, 67.5f), layout.cellSize);

            _pawn.Destroy();
            _world.Tick(2);
            Assert.Empty(grid.GetComponentsInChildren<BaseInventorySlotUI>());
            Assert.Equal(new Vector2(90f, 90f), layout.cellSize);

            BasePlayablePawnLogic next = PawnSpawner.Spawn(_world.Server, GameType.Koth);
            _controller.ResumeControl(next);
            _world.Tick(3);
            slots = grid.GetComponentsInChildren<BaseInventorySlotUI>();
            Assert.Equal(6, slots.Length);
            Assert.All(slots, s => Assert.Equal(next.InventoryRef, s.InventoryReference));
            Assert.Equal(new Vector2(67.5f, 67.5f), layout.cellSize);

            UIManager.SetLayerEnabled(UILayerName.KothInventory, true);
            Assert.False(view.activeSelf);
            UIManager.SetLayerEnabled(UILayerName.KothInventory, false);
            Assert.True(view.activeSelf);
        }
    }
}
