// Stand-in for Unity's Selectable, Button, Slider and Toggle (UnityEngine.UI): they hold their values and raise their events.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour { }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        /// <summary>
        /// Nothing in this stub invokes onClick, whereas Unity's Button invokes it when clicked or
        /// submitted, so code here must invoke it directly.
        /// </summary>
        public ButtonClickedEvent onClick { get; set; } = new();
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        [SerializeField] float _value;

        [field: SerializeField] public float minValue { get; set; }
        [field: SerializeField] public float maxValue { get; set; } = 1f;
        [field: SerializeField] public bool wholeNumbers { get; set; }
        public SliderEvent onValueChanged { get; set; } = new();
        public float value { get => _value; set => Set(value, true); }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, minValue, maxValue);
            if (wholeNumbers) v = Mathf.Round(v);
            if (_value == v) return;
            _value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] bool _isOn;

        public ToggleEvent onValueChanged { get; set; } = new();
        public bool isOn { get => _isOn; set => Set(value, true); }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool notify)
        {
            if (_isOn == value) return;
            _isOn = value;
            if (notify) onValueChanged.Invoke(value);
        }
    }
}
