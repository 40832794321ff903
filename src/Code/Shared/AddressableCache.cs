/*
 * Keeps one process-wide cache of Addressables-loaded GameObject prefabs, keyed by address string
 * and held in static dictionaries, and instantiates copies under a given parent. Async lookups
 * check the finished cache first, then a map of in-flight tasks, so that concurrent requests for
 * one key share a single load. The sync path blocks until the load completes and fills the same
 * cache. The enum overloads turn an AddressableName into its path through AddressableNames and
 * then delegate. One MonoBehaviour instance persists across scenes and sets IsReady during Awake.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Code.Shared
{
    public class AddressableCache : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to run Awake; any later instance destroys its own GameObject.
        /// </summary>
        public static AddressableCache Instance { get; private set; }
        public static bool IsReady { get; private set; } = false;
        
        /// <summary>
        /// Static, so the cache outlives any single instance; nothing here removes entries, so a
        /// cached prefab stays for the life of the process.
        /// </summary>
        private static Dictionary<string, GameObject> loadedAssets = new Dictionary<string, GameObject>();
        /// <summary>
        /// Holds only loads still in progress; GetAsset removes a key once its task has completed.
        /// </summary>
        private static Dictionary<string, Task<GameObject>> loadingTasks = new Dictionary<string, Task<GameObject>>();

        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            DontDestroyOnLoad(gameObject);
            
            // Start preloading essential assets
            PreloadEssentialAssets();
        }
        
        /// <summary>
        /// Has no await, so it runs synchronously and IsReady is already true when Awake returns.
        /// </summary>
        private static async void PreloadEssentialAssets()
        {
            IsReady = true;
        }
        
        public static Task<GameObject> GetAsset(AddressableName name) => GetAsset(AddressableNames.ToPath(name));
        public static Task InstantiateAsset(AddressableName name, Transform transform, System.Action<GameObject> onComplete = null) => InstantiateAsset(AddressableNames.ToPath(name), transform, onComplete);

        public static GameObject GetAssetSync(AddressableName name)
        {
            string path = AddressableNames.ToPath(name);
            // Shares its keys with the async path, so a prefab loaded by GetAsset is found here
            // too.
            if (loadedAssets.TryGetValue(path, out var cached))
            {
                return cached;
            }
            // Blocks the calling thread until Addressables finishes the load.
            var loaded = Addressables.LoadAssetAsync<GameObject>(path).WaitForCompletion();
            if (loaded != null)
            {
                loadedAssets[path] = loaded;
            }
            return loaded;
        }

        public static GameObject InstantiateAssetSync(AddressableName name, Transform parent)
        {
            var asset = GetAssetSync(name);
            return asset != null ? Object.Instantiate(asset, parent) : null;
        }

        public static async Task<GameObject> GetAsset(string key)
        {
            // A load that returned null is never cached, so the next call for that key starts a
            // fresh load.
            if (loadedAssets.ContainsKey(key))
            {
                return loadedAssets[key];
            }

            // A second caller arriving during a load awaits the same task instead of starting
            // another Addressables load.
            if (loadingTasks.ContainsKey(key))
            {
                return await loadingTasks[key];
            }

            var loadTask = LoadAsset(key);
            loadingTasks[key] = loadTask;
            
            var result = await loadTask;
            // Only the in-flight entry is cleared here; LoadAsset has already stored a successful
            // result in loadedAssets.
            loadingTasks.Remove(key);
            
            return result;
        }
        
        private static async Task<GameObject> LoadAsset(string key)
        {
            try
            {
                var handle = Addressables.LoadAssetAsync<GameObject>(key);
                var asset = await handle.Task;
                
                // Failures are logged and yield null instead of throwing, so callers must be ready
                // for a null result.
                if (asset == null)
                {
                    Debug.LogError($"Addressable '{key}' loaded but returned null!");
                    return null;
                }
                
                loadedAssets[key] = asset;
                Debug.Log($"Loaded addressable: {key}");
                return asset;
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Failed to load addressable '{key}': {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Starts every load before awaiting any of them; duplicate keys share work through
        /// GetAsset, so ["A","A","B"] triggers two Addressables loads.
        /// </summary>
        public static async Task PreloadAssets(List<string> keys)
        {
            var tasks = new List<Task<GameObject>>();
            foreach (var key in keys)
            {
                tasks.Add(GetAsset(key));
            }
            await Task.WhenAll(tasks);
        }

        public static async Task InstantiateAsset(string key, Transform transform, System.Action<GameObject> onComplete = null)
        {
            // With a null parent nothing is loaded and onComplete is never called.
            if (transform == null) return;

            var asset = await GetAsset(key);
            var instance = Instantiate(asset, transform);
            // Passes the new instance to onComplete, not the cached prefab.
            onComplete?.Invoke(instance);
        }
    }
}
