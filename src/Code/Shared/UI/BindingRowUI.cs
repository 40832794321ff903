/*
 * Holds one binding row's inspector-set labels and rebind button, which other code fills in.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Code.Shared
{
    public class BindingRowUI : MonoBehaviour
    {
        [SerializeField] internal TMP_Text _actionLabel;
        [SerializeField] internal TMP_Text _bindingLabel;
        [SerializeField] internal Button _rebindButton;
    }
}
