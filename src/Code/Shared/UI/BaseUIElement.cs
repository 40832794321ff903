/*
 * Shows and hides a UI piece by toggling its GameObject's active state; subclasses may override
 * both.
 */
using UnityEngine;

namespace Code.Shared
{
    public class BaseUIElement : MonoBehaviour
    {
        public virtual void Show() => gameObject.SetActive(true);

        public virtual void Hide() => gameObject.SetActive(false);
    }
}
