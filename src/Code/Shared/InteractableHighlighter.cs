using System.Collections.Generic;
using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Tracks the interactable currently under the camera cursor for whichever render path is
    /// consuming it (the deferred stencil highlight pass and the pixelized snapshot masks).
    /// The set of Renderers under the active root is captured eagerly so the pass and mask
    /// iterations don't allocate their own lists.
    /// </summary>
    public static class InteractableHighlighter
    {
        private static readonly List<Renderer> _affected = new();
        private static GameObject _currentRoot;

        public static bool HasTarget => _currentRoot != null;
        public static IReadOnlyList<Renderer> Targets => _affected;

        public static void SetTarget(GameObject root)
        {
            // Setting the same root again does nothing, so the renderer list is not rebuilt on
            // every call.
            if (root == _currentRoot) return;
            Clear();
            // Passing null just clears the current target.
            if (root == null) return;
            _currentRoot = root;
            // Renderers are captured only when the target is set. Inactive ones and any added
            // later are missing until the target changes.
            foreach (var r in root.GetComponentsInChildren<Renderer>())
                _affected.Add(r);
        }

        public static void Clear()
        {
            _affected.Clear();
            _currentRoot = null;
        }
    }
}
