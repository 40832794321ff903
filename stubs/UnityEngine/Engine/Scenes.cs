// Stand-in for Unity's SceneManagement (UnityEngine.SceneManagement). Scenes are engine assets: the host registers what a scene holds with
// SceneManager.Register(name, build) (a stand-in hook, not Unity API) and LoadScene runs it.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Scenes are handles into a static table of names and physics handles; LoadScene runs the
    /// build registered for a name, and Single mode first destroys root objects outside
    /// DontDestroyOnLoad.
    /// </summary>
    public enum LoadSceneMode { Single, Additive }
    public enum LocalPhysicsMode { None = 0, Physics3D = 2 }

    public struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode;
        public CreateSceneParameters(LocalPhysicsMode physicsMode) => localPhysicsMode = physicsMode;
    }

    public struct Scene : IEquatable<Scene>
    {
        internal int _handle;

        public string name => SceneManager.Info(this)?.Name;
        public bool IsValid() => SceneManager.Info(this) != null;
        public PhysicsScene GetPhysicsScene() => new PhysicsScene(SceneManager.Info(this)?.PhysicsHandle ?? 0);
        public bool Equals(Scene other) => _handle == other._handle;
        public override bool Equals(object obj) => obj is Scene other && Equals(other);
        public override int GetHashCode() => _handle;
    }

    public static class SceneManager
    {
        internal class SceneInfo
        {
            public string Name;
            public int PhysicsHandle;
        }

        static readonly Dictionary<int, SceneInfo> _scenes = new Dictionary<int, SceneInfo> { [-1] = new SceneInfo { Name = "DontDestroyOnLoad" } };
        static readonly Dictionary<string, Action> _builds = new Dictionary<string, Action>();
        static int _nextHandle = 1, _nextPhysics = 1;
        static Scene _active = NewScene("", false);

        internal static Scene DontDestroyScene => new Scene { _handle = -1 };
        internal static SceneInfo Info(Scene scene) => _scenes.TryGetValue(scene._handle, out var info) ? info : null;

        public static void Register(string name, Action build) => _builds[name] = build;

        public static Scene GetActiveScene() => _active;

        static Scene NewScene(string name, bool localPhysics)
        {
            var scene = new Scene { _handle = _nextHandle++ };
            _scenes[scene._handle] = new SceneInfo { Name = name, PhysicsHandle = localPhysics ? _nextPhysics++ : 0 };
            return scene;
        }

        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters) =>
            NewScene(sceneName, parameters.localPhysicsMode != LocalPhysicsMode.None);

        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go._scene = scene;

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (EngineLoop.InFrame) EngineLoop.AtEndOfFrame(() => Load(sceneName, mode));
            else Load(sceneName, mode);
        }

        static void Load(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var go in GameObject._all.ToArray())
                    if (go.transform.parent == null && go._scene._handle != -1) Object.DestroyImmediate(go);
                foreach (var handle in new List<int>(_scenes.Keys))
                    if (handle != -1) _scenes.Remove(handle);
            }
            var previous = _active;
            _active = NewScene(sceneName, false);
            // An unregistered name throws KeyNotFoundException here; Unity instead logs an error
            // and loads nothing.
            _builds[sceneName]();
            if (mode == LoadSceneMode.Additive) _active = previous;
        }
    }
}
