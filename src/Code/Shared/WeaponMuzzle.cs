using UnityEngine;

namespace Code.Shared
{
    // Marks the child transform on a held-item prefab that serves as its weapon muzzle.
    public class WeaponMuzzle : MonoBehaviour
    {
        /// <summary>
        /// This is assigned in the Inspector and stays null if left unset.
        /// </summary>
        [SerializeField] Transform _muzzleTransform;

        public Transform MuzzleTransform => _muzzleTransform;
    }
}
