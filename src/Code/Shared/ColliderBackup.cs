using System.Collections.Generic;
using UnityEngine;


namespace Code.Shared
{
    /*
     * This is used in the regeneration tool of the addressables, to keep the colliders untouched
     */
    public class ColliderBackup : MonoBehaviour
    {

        /// <summary>
        /// Snapshot of one collider's settings, keyed by its object path, so it can be restored
        /// after regeneration.
        /// </summary>
        [System.Serializable]
        public class ColliderData
        {
            public string path;
            public string type;
            public bool isTrigger;
            public int layer;

            public Vector3 center;
            public Vector3 size;
            public float radius;
            public float height;
            public int direction;
        }

        /// <summary>
        /// Holds every collider snapshot taken for an object.
        /// </summary>
        [System.Serializable]
        public class ColliderDataList
        {
            public List<ColliderData> colliders;
        }

    }
}
