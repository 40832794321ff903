/*
 * Checks that a binding override and the mouse sensitivity survive a save and reload, and that the
 * override is stored per game. Clearing ClientSettings' private static _current by reflection
 * makes the next ClientSettings.Current rebuild, and here it reloads what Save wrote to the temp
 * data folder. Applying Koth's bindings must keep the defaults; applying Halls' bindings must
 * bring back the saved override.
 */
using System;
using System.IO;
using System.Reflection;
using Code.Shared;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

namespace Game.Tests
{
    public class ClientSettingsTests
    {
        private const string DataPathVariable = "UNITY_PERSISTENT_DATA_PATH";
        private static readonly FieldInfo CurrentSettings =
            typeof(ClientSettings).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static);

        [Fact]
        public void SavedBindingOverrideComesBackAndRebindsOnlyItsGame()
        {
            string previous = Environment.GetEnvironmentVariable(DataPathVariable);
            string folder = Path.Combine(Path.GetTempPath(), "ww-settings-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable(DataPathVariable, folder);
            CurrentSettings.SetValue(null, null);
            try
            {
                InputReader.SetGameplayEnabled(true);
                // Jump binding 0 is moved to X. All overrides, serialised as JSON, are stored
                // under Halls only.
                InputReader.PlayerActions.Jump.ApplyBindingOverride(0, "<Keyboard>/x");
                ClientSettings.Current.SetBindings(GameType.Halls, InputReader.Asset.SaveBindingOverridesAsJson());
                ClientSettings.Current.mouseSensitivity = 2.5f;
                ClientSettings.Save();
                // Dropping the cached instance makes the asserts below read the saved file, not
                // the object in memory.
                CurrentSettings.SetValue(null, null);

                InputReader.ApplyBindings(GameType.Koth);
                Assert.Equal(2.5f, ClientSettings.Current.mouseSensitivity);
                Assert.False(Clicks("x").HasFlag(GameKeys.Jump));
                Assert.True(Clicks("space").HasFlag(GameKeys.Jump));

                InputReader.ApplyBindings(GameType.Halls);
                Assert.True(Clicks("x").HasFlag(GameKeys.Jump));
                Assert.False(Clicks("space").HasFlag(GameKeys.Jump));
            }
            finally
            {
                // Removes the overrides from the shared input asset so later tests start from
                // default bindings.
                InputReader.Asset.RemoveAllBindingOverrides();
                Environment.SetEnvironmentVariable(DataPathVariable, previous);
                CurrentSettings.SetValue(null, null);
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// One poll before pressing and one after releasing, so the key's press shows up as a click
        /// in exactly one poll and no key is left held for the next call.
        /// </summary>
        private static GameKeys Clicks(string key)
        {
            var control = (ButtonControl)Keyboard.current[key];
            InputReader.PollGameKeys();
            control.SetPressed(true);
            GameKeys clicked = InputReader.PollGameKeys().clickedKeys;
            control.SetPressed(false);
            InputReader.PollGameKeys();
            return clicked;
        }
    }
}
