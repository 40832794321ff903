/*
 * Loads the player's settings lazily from settings.json under persistentDataPath on first access
 * to Current, and Save writes Current back as indented JSON.
 */
using System.IO;
using System.Text.Json;
using UnityEngine;

namespace Code.Shared
{
    public class ClientSettings
    {
        /// <summary>
        /// IncludeFields is needed because every setting is a public field, which System.Text.Json
        /// skips by default.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        private static string FilePath => Path.Combine(Application.persistentDataPath, "settings.json");

        private static ClientSettings _current;
        public static ClientSettings Current => _current ??= Load();

        public float musicVolume = 0.5f;
        public float sfxVolume = 1f;
        public float voiceVolume = 1f;
        public float mouseSensitivity = 1f;
        public bool invertMouseX;
        public bool invertMouseY;
        public string microphoneDevice = "";
        /// <summary>
        /// One bindings JSON string per game, indexed by (int)game; there are three slots, so a
        /// GameType value of 3 or more is out of range.
        /// </summary>
        public string[] bindings = new string[3];
        public int screenWidth;
        public int screenHeight;
        public FullScreenMode windowMode = FullScreenMode.FullScreenWindow;
        public int display;

        public string BindingsFor(GameType game) => bindings[(int)game];

        public void SetBindings(GameType game, string json) => bindings[(int)game] = json;

        private static ClientSettings Load()
        {
            try
            {
                // A missing file gives defaults; a JsonException also gives defaults with a
                // warning, while other I/O errors are not caught.
                return File.Exists(FilePath) ? JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(FilePath), Json) : new ClientSettings();
            }
            catch (JsonException e)
            {
                Debug.LogWarning($"[Settings] unreadable {FilePath}: {e.Message}");
                return new ClientSettings();
            }
        }

        public static void Save()
        {
            // The directory is created first so the first save works on a fresh install.
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Current, Json));
        }
    }
}
