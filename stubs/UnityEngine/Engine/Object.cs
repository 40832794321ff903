// Stand-in for Unity's Object (UnityEngine): names, null-equality of destroyed objects, Instantiate (hierarchy clone with reference remapping) and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        internal bool _destroyed;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().FullName})";

        protected virtual Object CloneObject() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            (T)Clone(original, parent, instantiateInWorldSpace, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, false, t => t.SetPositionAndRotation(position, rotation));

        static Object Clone(Object original, Transform parent, bool worldStays, Action<Transform> place)
        {
            GameObject source = original is GameObject g ? g : (original as Component)?.gameObject;
            if (source == null)
            {
                // A shallow field copy, so arrays and lists stay shared with the original; Unity
                // copies a ScriptableObject's serialized data.
                var copy = original.CloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = CloneHierarchy(source, map);
            root.name = source.name + "(Clone)";
            root.transform.SetParent(parent, worldStays);
            if (place != null) place(root.transform);
            else if (worldStays || parent == null)
                root.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform))
                    CopySerializedFields(c, (Component)pair.Value, map);
            root.ActivateTree(root.activeInHierarchy);
            return map[original];
        }

        static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = source.transform is RectTransform ? new GameObject(source.name, typeof(RectTransform)) : new GameObject(source.name);
            clone.layer = source.layer;
            clone.hideFlags = source.hideFlags;
            clone._activeSelf = source._activeSelf;
            map[source] = clone;
            var st = source.transform;
            var ct = clone.transform;
            map[st] = ct;
            ct.CopyLocalFrom(st);
            foreach (var c in source._components)
            {
                if (c is Transform) continue;
                var nc = clone.CreateComponent(c.GetType());
                if (c is Behaviour b) ((Behaviour)nc)._enabled = b._enabled;
                map[c] = nc;
            }
            foreach (var child in st._children)
                CloneHierarchy(child.gameObject, map).transform.SetParentRaw(ct);
            return clone;
        }

        static readonly Dictionary<Type, FieldInfo[]> _serializedFields = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] SerializedFields(Type type)
        {
            if (_serializedFields.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != typeof(Component) && t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        list.Add(f);
            return _serializedFields[type] = list.ToArray();
        }

        static void CopySerializedFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            foreach (var f in SerializedFields(from.GetType()))
                f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array array:
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(Remap(item, map));
                    return newList;
                case ValueType when value.GetType().IsPrimitive || value.GetType().IsEnum || value.GetType().Namespace == "UnityEngine":
                    return value;
                case ValueType:
                    object boxed = value;
                    foreach (var f in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        f.SetValue(boxed, Remap(f.GetValue(boxed), map));
                    return boxed;
                // Class instances that are not Objects, arrays or generic lists come back as the
                // same reference, so clone and original share them; Unity deep-copies serializable
                // classes.
                default:
                    return value;
            }
        }

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj == null) return;
            // Outside a frame the object is destroyed at once; Unity always defers Destroy until
            // after the current update loop.
            if (t > 0f) EngineLoop.DestroyLater(obj, t);
            else if (EngineLoop.InFrame) EngineLoop.DestroyAtEndOfFrame(obj);
            else DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                case Component c: c.gameObject.RemoveComponent(c); break;
                // Other Objects are only marked destroyed; Unity also sends OnDisable and
                // OnDestroy to a destroyed ScriptableObject.
                default: obj._destroyed = true; break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._scene = SceneManagement.SceneManager.DontDestroyScene;
        }
    }
}
