// Stand-in for Unity's Addressables (UnityEngine.AddressableAssets, ResourceManagement): every key loads at once, built from its
// prefab description where one ships (PrefabDescriptions), else as a blank placeholder, the same one per key and type.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly Dictionary<(string, Type), object> _loaded = new();

        /// <summary>
        /// Unity's Addressables loads asynchronously and fails the handle with an
        /// InvalidKeyException for an unknown key, but the handle returned here is already complete
        /// and never fails.
        /// </summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) =>
            new AsyncOperationHandle<TObject>((TObject)Load(key.ToString(), typeof(TObject)));

        internal static object Load(string name, Type type)
        {
            if (!_loaded.TryGetValue((name, type), out object asset) || asset is Object o && o == null)
                _loaded[(name, type)] = asset = PrefabDescriptions.Load(name, type) ?? Placeholder(type, name);
            return asset;
        }

        static object Placeholder(Type type, string name)
        {
            if (type == typeof(GameObject))
            {
                var go = new GameObject(name);
                Object.DontDestroyOnLoad(go);
                return go;
            }
            if (type == typeof(AudioClip)) return AudioClip.Create(name, 44100, 1, 44100, false);
            if (type == typeof(Material)) return new Material((Shader)null) { name = name };
            object asset = Activator.CreateInstance(type, true);
            if (asset is Object obj) obj.name = name;
            return asset;
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        internal AsyncOperationHandle(TObject result)
        {
            Result = result;
            Task = System.Threading.Tasks.Task.FromResult(result);
        }

        public TObject Result { get; }
        public System.Threading.Tasks.Task<TObject> Task { get; }
        public TObject WaitForCompletion() => Result;
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    internal static class ImportedOnly { }
}
