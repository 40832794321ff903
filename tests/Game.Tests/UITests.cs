using System;
using System.Collections.Generic;
using System.Reflection;
using Code.Shared;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class UITests : IDisposable
    {
        private static readonly MethodInfo NotifyGameTypeChanged =
            typeof(LocalPawnEventDispatcher).GetMethod("NotifyGameTypeChanged", BindingFlags.NonPublic | BindingFlags.Static);

        private readonly GameObject _ui;
        private readonly List<bool> _fullscreenChanges = new List<bool>();

        public UITests()
        {
            _ui = new GameObject("UI");
            _ui.AddComponent<Canvas>();
            _ui.AddComponent<UIManager>();
            UIManager.OnFullscreenLayerVisibilityChanged += _fullscreenChanges.Add;
        }

        public void Dispose()
        {
            UIManager.OnFullscreenLayerVisibilityChanged -= _fullscreenChanges.Add;
            EnterGame(GameType.Halls);
            Object.DestroyImmediate(_ui);
        }

        private static void EnterGame(GameType game) => NotifyGameTypeChanged.Invoke(null, new object[] { game });

        private static void PressEscape()
        {
            Keyboard.current.escapeKey.SetPressed(true);
            EngineLoop.Step(1f / 60f);
            Keyboard.current.escapeKey.SetPressed(false);
            EngineLoop.Step(1f / 60f);
        }

        private static bool[] Open() => new[]
        {
            UIManager.GetLayerEnabled(UILayerName.KothHud), UIManager.GetLayerEnabled(UILayerName.KothEscapeMenu),
            UIManager.GetLayerEnabled(UILayerName.KothInventory), UIManager.GetLayerEnabled(UILayerName.ClimberHud),
        };

        [Fact]
        public void EscapeClosesTheHighestOpenLayerThenReopensTheEscapeMenu()
        {
            EnterGame(GameType.Koth);
            Assert.Equal(new[] { true, false, false, false }, Open());

            PressEscape();
            Assert.Equal(new[] { true, true, false, false }, Open());
            UIManager.SetLayerEnabled(UILayerName.KothInventory, true);
            Assert.Equal(new[] { true, true, true, false }, Open());

            PressEscape();
            Assert.Equal(new[] { true, true, false, false }, Open());
            Assert.True(UIManager.AnyFullscreenLayerOpen);
            PressEscape();
            Assert.Equal(new[] { true, false, false, false }, Open());
            Assert.Equal(new[] { true, false }, _fullscreenChanges);

            UIManager.SetLayerEnabled(UILayerName.KothInventory, true);
            EnterGame(GameType.Climber);
            Assert.Equal(new[] { false, false, false, true }, Open());
            PressEscape();
            Assert.Equal(new[] { false, false, false, true }, Open());
        }
    }
}
