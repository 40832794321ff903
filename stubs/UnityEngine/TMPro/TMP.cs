// Stand-in for TextMeshPro's TMP_Text, TextMeshProUGUI and TMP_Dropdown (TMPro): text held, options and value with onValueChanged raised.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        [field: SerializeField] public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : Selectable
    {
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        public class OptionData
        {
            public string text { get; set; }
            public OptionData(string text) => this.text = text;
        }

        [SerializeField] int _value;

        [field: SerializeField] public TMP_Text captionText { get; set; }
        [field: SerializeField] public List<OptionData> options { get; set; } = new();
        public DropdownEvent onValueChanged { get; set; } = new();
        public int value { get => _value; set => Set(value, true); }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        public void AddOptions(List<string> options)
        {
            foreach (var text in options) this.options.Add(new OptionData(text));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            options.Clear();
            _value = 0;
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = options.Count > 0 ? options[_value].text : "";
        }

        void Set(int input, bool notify)
        {
            int v = Mathf.Clamp(input, 0, Math.Max(0, options.Count - 1));
            if (_value == v) return;
            _value = v;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(v);
        }
    }
}
