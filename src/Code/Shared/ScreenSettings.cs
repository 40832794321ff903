/*
 * Applies resolution, window mode and display choices through Unity's Screen API and writes them
 * into ClientSettings.Current, from which ApplySaved reapplies them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Code.Shared
{
    public static class ScreenSettings
    {
        /// <summary>
        /// Kept parallel to WindowModes: the name at an index labels the mode at the same index, so
        /// both arrays need the same order and length.
        /// </summary>
        public static readonly string[] WindowModeNames = { "Fullscreen", "Borderless", "Windowed" };
        public static readonly FullScreenMode[] WindowModes = { FullScreenMode.ExclusiveFullScreen, FullScreenMode.FullScreenWindow, FullScreenMode.Windowed };

        public static void ApplySaved()
        {
            ClientSettings s = ClientSettings.Current;
            // A width or height of zero or less counts as nothing recorded, and the current
            // resolution stays.
            if (s.screenWidth > 0 && s.screenHeight > 0)
                Screen.SetResolution(s.screenWidth, s.screenHeight, s.windowMode);
            // Index 0 is never moved to here, so the window stays on the display it opened on.
            if (s.display > 0)
                ApplyDisplay(s.display);
        }

        public static List<DisplayInfo> Displays()
        {
            var displays = new List<DisplayInfo>();
            Screen.GetDisplayLayout(displays);
            return displays;
        }

        public static void ApplyResolution(int width, int height, FullScreenMode mode)
        {
            Screen.SetResolution(width, height, mode);
            ClientSettings s = ClientSettings.Current;
            s.screenWidth = width;
            s.screenHeight = height;
            s.windowMode = mode;
        }

        public static void ApplyDisplay(int index)
        {
            List<DisplayInfo> displays = Displays();
            // An index outside the current layout is ignored and not recorded, e.g. 2 when only
            // two displays exist.
            if (index < 0 || index >= displays.Count)
                return;
            ClientSettings.Current.display = index;
            Screen.MoveMainWindowTo(displays[index], new Vector2Int(0, 0));
        }
    }
}
