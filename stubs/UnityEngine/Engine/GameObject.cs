// Stand-in for Unity's GameObject, Component, Behaviour, MonoBehaviour and ScriptableObject (UnityEngine): components, active state and message sending.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Cube }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> _all = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        internal Scene _scene;
        Transform _transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            _transform._gameObject = this;
            _components.Add(_transform);
            _scene = SceneManager.GetActiveScene();
            _all.Add(this);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => _transform;
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (_transform._parent == null || _transform._parent.gameObject.activeInHierarchy);
        public Scene scene => _transform.root.gameObject._scene;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh gets only a name and unit bounds here, while Unity assigns its built-in
            // cube mesh.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, Vector3.one) };
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) ActivateTree(!was);
        }

        internal void ActivateTree(bool active)
        {
            foreach (var c in _components.ToArray())
                if (c is MonoBehaviour mb && !mb._destroyed)
                {
                    if (active) mb.Activate();
                    else mb.Deactivate();
                }
            foreach (var child in _transform._children.ToArray())
                if (child.gameObject._activeSelf) child.gameObject.ActivateTree(active);
        }

        internal Component CreateComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            _components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.Register(mb);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = CreateComponent(type);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Activate();
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                mb.Deactivate();
                mb.SendDestroy();
            }
            c._destroyed = true;
            _components.Remove(c);
        }

        internal void DestroyTree()
        {
            if (_destroyed) return;
            if (activeInHierarchy) ActivateTree(false);
            MarkDestroyed();
            _transform.SetParentRaw(null);
        }

        void MarkDestroyed()
        {
            foreach (var c in _components)
                if (c is MonoBehaviour mb) mb.SendDestroy();
            foreach (var c in _components) c._destroyed = true;
            _destroyed = true;
            _all.Remove(this);
            foreach (var child in _transform._children.ToArray()) child.gameObject.MarkDestroyed();
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in _components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components)
                if (c is T t) return t;
            return default;
        }

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in _components)
                if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in _transform._children)
            {
                var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.ToArray();
        }

        void CollectInChildren<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in _components)
                if (c is T t) list.Add(t);
            foreach (var child in _transform._children) child.gameObject.CollectInChildren(list, includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = _transform; t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy)
                {
                    if (value) mb.Activate();
                    else mb.Deactivate();
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _live, _started;
        internal int _order;

        internal void Activate()
        {
            if (!_awoken)
            {
                _awoken = true;
                EngineLoop.Send(this, EngineLoop.Message.Awake);
            }
            if (_enabled && !_live && !_destroyed && gameObject.activeInHierarchy)
            {
                _live = true;
                EngineLoop.Send(this, EngineLoop.Message.OnEnable);
            }
        }

        internal void Deactivate()
        {
            if (!_live) return;
            _live = false;
            EngineLoop.Send(this, EngineLoop.Message.OnDisable);
        }

        internal void SendDestroy()
        {
            if (_destroyed) return;
            if (_awoken) EngineLoop.Send(this, EngineLoop.Message.OnDestroy);
            EngineLoop.Unregister(this);
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object; Unity also sends Awake and OnEnable to a new
        /// ScriptableObject, which this stub does not.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
