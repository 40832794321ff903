/*
 * Wraps one instantiated Addressables prefab whose creation may finish later, so callers can queue
 * work, toggle its active state and destroy it either before or after the instance exists. Load
 * starts async instantiation through AddressableCache, while LoadSync does it at once. Both paths
 * end in OnAssetLoaded, which applies the remembered active flag, resets the local position and
 * runs the queued callbacks once. Calling Destroy before loading finishes sets a flag, so the late
 * instance is destroyed as soon as it arrives.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Code.Shared
{
    public class AddressableGameObject
    {
        private List<Action<GameObject>> _onLoadedCallbacks;
        private bool _isDestroyed = false;
        
        public GameObject GameObject { get; private set; }
        
        private bool _isActive = true;
        
        public bool IsLoaded
        {
            get
            {
                return GameObject != null;
            }
        }
        
        /// <summary>
        /// The task is not awaited, so this returns before the instance exists; use OnLoaded to act
        /// on it.
        /// </summary>
        public void Load(AddressableName assetName, Transform parent)
        {
            AddressableCache.InstantiateAsset(assetName, parent, OnAssetLoaded);
        }
        
        public void LoadSync(AddressableName assetName, Transform parent)
        {
            GameObject loadedAsset = AddressableCache.InstantiateAssetSync(assetName, parent);
            // A failed sync load leaves the object unloaded, and any queued callbacks stay
            // pending.
            if (loadedAsset != null)
            {
                OnAssetLoaded(loadedAsset);
            }
        }
        
        private void OnAssetLoaded(GameObject loadedAsset)
        {
            // Covers Destroy being called while an async load was still in flight.
            if (_isDestroyed)
            {
                UnityEngine.Object.Destroy(loadedAsset);
                return;
            }
            
            // Applies any SetActive call made before the instance arrived.
            loadedAsset.SetActive(_isActive);
            GameObject = loadedAsset;
            loadedAsset.transform.localPosition = Vector3.zero;
            
            if (_onLoadedCallbacks != null)
            {
                foreach (var callback in _onLoadedCallbacks)
                {
                    callback(loadedAsset);
                }
                // Cleared so that each queued callback runs only once.
                _onLoadedCallbacks = null;
            }
        }
        
        public void OnLoaded(Action<GameObject> callback)
        {
            if (IsLoaded)
            {
                // Runs at once on the caller's stack instead of being queued.
                callback(GameObject);
            }
            else
            {
                if (_onLoadedCallbacks == null)
                {
                    _onLoadedCallbacks = new List<Action<GameObject>>();
                }
                _onLoadedCallbacks.Add(callback);
            }
        }
        
        public void Destroy()
        {
            // Set even when nothing is loaded yet, so that a pending instance is discarded on
            // arrival.
            _isDestroyed = true;
            if (GameObject != null)
            {
                UnityEngine.Object.Destroy(GameObject);
                GameObject = null;
            }
        }
        
        public void SetActive(bool active)
        {
            // Remembered so that a not-yet-loaded instance starts in this state.
            _isActive = active;
            if (IsLoaded) GameObject.SetActive(active);
        }
    }
}
