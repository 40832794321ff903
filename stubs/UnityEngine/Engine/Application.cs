// Stand-in for Unity's Application, Debug, Screen, Display info and Cursor (UnityEngine): paths and settings hold values, logs go to the console.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum CursorLockMode { None, Locked }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Application
    {
        /// <summary>
        /// Always false here, unlike Unity, where it is true inside the Editor.
        /// </summary>
        public static bool isEditor => false;
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        public static string persistentDataPath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WrongWarp");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Exits the process at once with code 0; Unity sends OnApplicationQuit to scripts first,
        /// which this stub skips.
        /// </summary>
        public static void Quit() => Environment.Exit(0);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public struct DisplayInfo : IEquatable<DisplayInfo>
    {
        public string name;
        public int width;
        public int height;

        public bool Equals(DisplayInfo other) => name == other.name && width == other.width && height == other.height;
        public override bool Equals(object obj) => obj is DisplayInfo other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(name, width, height);
    }

    public static class Screen
    {
        static readonly DisplayInfo _display = new DisplayInfo { name = "Display", width = 1920, height = 1080 };

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution[] resolutions => new[] { new Resolution { width = _display.width, height = _display.height } };
        public static DisplayInfo mainWindowDisplayInfo => _display;

        public static void SetResolution(int width, int height, FullScreenMode mode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = mode;
        }

        /// <summary>
        /// Empty body: the window never moves, unlike Unity, which moves it to the given display.
        /// </summary>
        public static void MoveMainWindowTo(in DisplayInfo display, Vector2Int position) { }

        public static void GetDisplayLayout(List<DisplayInfo> displayLayout)
        {
            displayLayout.Clear();
            displayLayout.Add(_display);
        }
    }
}
