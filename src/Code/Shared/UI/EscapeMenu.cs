/*
 * Runs the pause menu, which has audio, controls and graphics tabs. Show wires the listeners once,
 * loads every control from ClientSettings without firing its callbacks, frees the cursor, turns
 * off gameplay input and builds key-binding rows for the local pawn. It rebuilds those rows
 * whenever the pawn changes. Hide undoes these steps and saves the settings. While the audio tab
 * is open, a microphone waveform is redrawn every frame. Key rebinding uses one static Input
 * System rebinding operation, so CapturingRebind can be read without an instance.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Code.Shared
{
    public class EscapeMenu : BaseUIElement
    {
        const int WaveformWidth = 512;
        const int WaveformHeight = 192;
        /// <summary>
        /// Each of the 512 texture columns summarises 16384 / 512 = 32 samples.
        /// </summary>
        const int WaveformSampleCount = 16384;
        
        [SerializeField] private Button _audioTabButton = null!;
        [SerializeField] private Button _controlsTabButton = null!;
        [SerializeField] private Button _graphicsTabButton = null!;

        [SerializeField] private Button _resumeButton = null!;
        [SerializeField] private Button _quitButton = null!;

        [SerializeField] private GameObject _audioTab = null!;
        [SerializeField] private GameObject _controlsTab = null!;
        [SerializeField] private GameObject _graphicsTab = null!;

        [SerializeField] private Slider _musicSlider = null!;
        [SerializeField] private TMP_Text _musicValue = null!;
        [SerializeField] private Slider _sfxSlider = null!;
        [SerializeField] private TMP_Text _sfxValue = null!;
        [SerializeField] private Slider _voiceSlider = null!;
        [SerializeField] private TMP_Text _voiceValue = null!;
        [SerializeField] private TMP_Dropdown _microphoneDropdown = null!;
        [SerializeField] private RawImage _waveform = null!;
        
        [SerializeField] private TMP_Text _controlsHeading = null!;
        [SerializeField] private Slider _sensitivitySlider = null!;
        [SerializeField] private TMP_Text _sensitivityValue = null!;
        [SerializeField] private Toggle _invertXToggle = null!;
        [SerializeField] private Toggle _invertYToggle = null!;
        [SerializeField] private RectTransform _bindingRows = null!;
        [SerializeField] private Button _resetBindingsButton = null!;
        
        [SerializeField] private TMP_Dropdown _resolutionDropdown = null!;
        [SerializeField] private TMP_Dropdown _windowModeDropdown = null!;
        [SerializeField] private TMP_Dropdown _displayDropdown = null!;

        [SerializeField] private BindingRowUI _bindingRowPrefab = null!;
        static Color32 WaveformBackgroundColor = new Color32(56, 56, 69, 255);
        static Color32 WaveformLineColor = new Color32(217, 166, 77, 255);
        private readonly float[] _waveformSamples = new float[WaveformSampleCount];
        
        private string[] _microphoneDevices = Array.Empty<string>();

        private bool _wired;
        private readonly List<Vector2Int> _resolutions = new();
        /// <summary>
        /// Static, so at most one rebind runs at a time across all menu instances.
        /// </summary>
        static InputActionRebindingExtensions.RebindingOperation _rebind;
        private Texture2D _waveformTexture;
        private Color32[] _waveformPixels;

        /// <summary>
        /// Also true on the frame a rebind ended. This lets callers ignore the same key press, such
        /// as the Escape that cancels the capture.
        /// </summary>
        public static bool CapturingRebind => _rebind != null || Time.frameCount == _rebindEndedFrame;

        public override void Show()
        {
            base.Show();

            // Listeners are added only once, so showing the menu again does not stack duplicate
            // handlers.
            if(!_wired) Wire();
            Refresh();
            CursorLockStateHandler.AddUnlockFlag(CursorUnlockFlag.EscapeMenu);
            InputReader.SetGameplayEnabled(false);
            LocalPawnEventDispatcher.OnPawnChanged += RebuildBindingRows;
            // The pawn event only fires on later changes, so the rows are built here for the
            // current pawn.
            RebuildBindingRows(LocalPawnEventDispatcher.CurrentPawn);
            ShowTab(_audioTab);
        }

        public override void Hide()
        {
            // Cancelling runs the OnCancel callback from StartRebind. It is done before
            // unsubscribing, while the rows still exist.
            CancelRebind();
            LocalPawnEventDispatcher.OnPawnChanged -= RebuildBindingRows;
            InputReader.SetGameplayEnabled(true);
            CursorLockStateHandler.RemoveUnlockFlag(CursorUnlockFlag.EscapeMenu);
            ClientSettings.Save();
            base.Hide();
        }

        private void Update()
        {
            // The texture only exists after Wire, and no drawing is done while the audio tab is
            // hidden.
            if(_waveformTexture != null && _audioTab.activeSelf) DrawWaveform();
        }

        void Wire()
        {
            _wired = true;
            // Every listener writes into this one settings object. Hide persists it through
            // ClientSettings.Save.
            ClientSettings settings = ClientSettings.Current;

            _audioTabButton.onClick.AddListener(() => ShowTab(_audioTab));
            _controlsTabButton.onClick.AddListener(() => ShowTab(_controlsTab));
            _graphicsTabButton.onClick.AddListener(() => ShowTab(_graphicsTab));

            _resumeButton.onClick.AddListener(UIManager.Escape);
            _quitButton.onClick.AddListener(Quit);

            WireVolume(_musicSlider, _musicValue, AudioCategory.Music, v => settings.musicVolume = v);
            WireVolume(_sfxSlider, _sfxValue, AudioCategory.Sfx, v => settings.sfxVolume = v);
            WireVolume(_voiceSlider, _voiceValue, AudioCategory.Voice, v => settings.voiceVolume = v);
            _microphoneDropdown.onValueChanged.AddListener(i =>
            {
                // Index 0 is the "Default" entry that Refresh puts first, stored as an empty
                // device name. Index i maps to device i - 1.
                settings.microphoneDevice = i == 0 ? "" : _microphoneDevices[i - 1];
                if(VoiceCapture.Instance != null) VoiceCapture.Instance.StartMicrophone(settings.microphoneDevice);
            });
            (_waveformTexture = new Texture2D(WaveformWidth, WaveformHeight, TextureFormat.RGBA32, false)).filterMode = FilterMode.Point;
            _waveformPixels = new Color32[WaveformWidth * WaveformHeight];
            _waveform.texture = _waveformTexture;

            _sensitivitySlider.onValueChanged.AddListener(v =>
            {
                settings.mouseSensitivity = v;
                _sensitivityValue.text = v.ToString("0.00");
            });
            _invertXToggle.onValueChanged.AddListener(v => settings.invertMouseX = v);
            _invertYToggle.onValueChanged.AddListener(v => settings.invertMouseY = v);
            _resetBindingsButton.onClick.AddListener(ResetBindings);

            // Resolution and window mode are applied together, so a change to either dropdown
            // re-applies both.
            _resolutionDropdown.onValueChanged.AddListener(_ => ApplyResolution());
            _windowModeDropdown.onValueChanged.AddListener(_ => ApplyResolution());
            _displayDropdown.onValueChanged.AddListener(ScreenSettings.ApplyDisplay);
        }

        static void WireVolume(Slider slider, TMP_Text valueLabel, AudioCategory category, Action<float> store)
        {
            // One handler stores the value, updates the label and applies the volume live while
            // dragging.
            slider.onValueChanged.AddListener(v =>
            {
                store(v);
                valueLabel.text = Percent(v);
                AudioEventManager.SetCategoryVolume(category, v);
            });
        }

        void Refresh()
        {
            ClientSettings s = ClientSettings.Current;

            // SetValueWithoutNotify keeps listeners from firing, so loading values here does not
            // write them back or reapply them.
            _musicSlider.SetValueWithoutNotify(s.musicVolume);
            _musicValue.text = Percent(s.musicVolume);
            _sfxSlider.SetValueWithoutNotify(s.sfxVolume);
            _sfxValue.text = Percent(s.sfxVolume);
            _voiceSlider.SetValueWithoutNotify(s.voiceVolume);
            _voiceValue.text = Percent(s.voiceVolume);

            // The device list is re-read on every show, so the dropdown indices match the current
            // array.
            _microphoneDevices = Microphone.devices;
            List<string> options = new() { "Default" };
            options.AddRange(_microphoneDevices);
            // A device name that is missing or empty gives IndexOf -1, which plus 1 selects
            // "Default".
            SetOptions(_microphoneDropdown, options, Array.IndexOf(_microphoneDevices, s.microphoneDevice) + 1);

            _sensitivitySlider.SetValueWithoutNotify(s.mouseSensitivity);
            _sensitivityValue.text = s.mouseSensitivity.ToString("0.00");
            _invertXToggle.SetIsOnWithoutNotify(s.invertMouseX);
            _invertYToggle.SetIsOnWithoutNotify(s.invertMouseY);

            _resolutions.Clear();
            foreach(Resolution r in Screen.resolutions)
            {
                Vector2Int size = new(r.width, r.height);
                // Screen.resolutions can repeat a size for different refresh rates, so only
                // distinct sizes are kept.
                if(!_resolutions.Contains(size)) _resolutions.Add(size);
            }
            // Sorts by pixel area, largest first. 1920x1080 (2,073,600) comes before 1280x720
            // (921,600).
            _resolutions.Sort((a, b) => (b.x * b.y).CompareTo(a.x * a.y));
            Vector2Int currentSize = new(Screen.width, Screen.height);
            // The current window size is added at the top if it is not listed, so the dropdown can
            // always select it.
            if(!_resolutions.Contains(currentSize)) _resolutions.Insert(0, currentSize);
            SetOptions(_resolutionDropdown, _resolutions.ConvertAll(r => $"{r.x} x {r.y}"), _resolutions.IndexOf(currentSize));
            
            SetOptions(_windowModeDropdown, new List<string>(ScreenSettings.WindowModeNames), Array.IndexOf(ScreenSettings.WindowModes, Screen.fullScreenMode));

            List<DisplayInfo> displays = ScreenSettings.Displays();
            List<string> names = new();
            for(int i = 0; i < displays.Count; i++) names.Add($"{i + 1}: {displays[i].name} ({displays[i].width} x {displays[i].height})");
            SetOptions(_displayDropdown, names, displays.FindIndex(d => d.Equals(Screen.mainWindowDisplayInfo)));
        }

        static void SetOptions(TMP_Dropdown dropdown, List<string> options, int selected)
        {
            dropdown.ClearOptions();
            dropdown.AddOptions(options);
            // Clamps misses and empty lists to index 0. With no options, Max(0, -1) gives 0.
            // SetValueWithoutNotify stops the apply handlers from running during a refresh.
            dropdown.SetValueWithoutNotify(Mathf.Clamp(selected, 0, Mathf.Max(0, options.Count - 1)));
            dropdown.RefreshShownValue();
        }

        void ApplyResolution()
        {
            // Depends on _resolutions keeping the order it had when Refresh filled the dropdown.
            Vector2Int size = _resolutions[_resolutionDropdown.value];
            ScreenSettings.ApplyResolution(size.x, size.y, ScreenSettings.WindowModes[_windowModeDropdown.value]);
        }

        void ShowTab(GameObject tab)
        {
            // Switching tabs abandons any key capture that is still running.
            CancelRebind();
            _audioTab.SetActive(tab == _audioTab);
            _controlsTab.SetActive(tab == _controlsTab);
            _graphicsTab.SetActive(tab == _graphicsTab);
        }

        void DrawWaveform()
        {
            if(VoiceCapture.Instance != null) VoiceCapture.Instance.CopyRecentSamples(_waveformSamples);
            else Array.Clear(_waveformSamples, 0, _waveformSamples.Length);

            Color32 background = WaveformBackgroundColor;
            Color32 line = WaveformLineColor;
            for(int i = 0; i < _waveformPixels.Length; i++) _waveformPixels[i] = background;

            int center = WaveformHeight / 2;
            int half = center;
            int step = WaveformSampleCount / WaveformWidth;
            for(int x = 0; x < WaveformWidth; x++)
            {
                // Both limits start at 0, so each column's bar always reaches the centre line.
                float min = 0f;
                float max = 0f;
                int from = x * step;
                for(int i = from; i < from + step; i++)
                {
                    // Boosted fourfold so quiet speech is visible. Anything beyond ±0.25 fills the
                    // full half-height.
                    float s = _waveformSamples[i] * 4f;
                    if(s < min) min = s;
                    if(s > max) max = s;
                }

                // A scaled sample of 0.4 gives round(0.4 * 96) = 38, so the bar reaches row 134.
                // The clamps keep rows between 0 and 191, inside the 192-pixel texture.
                int yMin = center + Mathf.Clamp(Mathf.RoundToInt(min * half), -half, 0);
                int yMax = center + Mathf.Clamp(Mathf.RoundToInt(max * half), 0, half - 1);
                for(int y = yMin; y <= yMax; y++) _waveformPixels[y * WaveformWidth + x] = line;
            }
            _waveformTexture.SetPixels32(_waveformPixels);
            // The texture was created without mipmaps, so none are rebuilt.
            _waveformTexture.Apply(false);
        }

        void RebuildBindingRows(BasePlayablePawnLogic pawn)
        {
            // Destroy takes effect at the end of the frame. Going backwards keeps the child
            // indices still to be visited valid.
            for(int i = _bindingRows.childCount - 1; i >= 0; i--) Destroy(_bindingRows.GetChild(i).gameObject);

            if(pawn == null)
            {
                _controlsHeading.text = "Controls";
                return;
            }

            _controlsHeading.text = $"{pawn.GameType} controls";
            foreach(InputAction action in InputReader.PlayerActions.Get())
            {
                // Skips Look, and any action named after a GameKeys value that this pawn does not
                // allow rebinding. Actions whose names do not parse as GameKeys are always listed.
                if(action.name == "Look" || Enum.TryParse(action.name, out GameKeys key) && !pawn.RebindableKeys.HasFlag(key)) continue;

                BindingRowUI row = Instantiate(_bindingRowPrefab, _bindingRows);
                row.name = action.name;
                row._actionLabel.text = DisplayName(action.name);
                row._bindingLabel.text = action.GetBindingDisplayString();
                // Each loop pass has its own action and row, so each button rebinds its own
                // action.
                row._rebindButton.onClick.AddListener(() => StartRebind(action, row._bindingLabel));
            }
        }

        static string DisplayName(string actionName)
        {
            // Inserts a space before each capital letter that is not at the start of a word.
            // "MoveForward" becomes "Move Forward".
            return Regex.Replace(actionName, @"(\B[A-Z])", " $1");
        }

        void StartRebind(InputAction action, TMP_Text bindingLabel)
        {
            // Stops any earlier capture first, because only one operation is held in _rebind.
            CancelRebind();
            bindingLabel.text = "press a key...";
            // Escape aborts the capture. Both endings rebuild the rows, which replaces the "press
            // a key..." text with the real binding.
            _rebind = action.PerformInteractiveRebinding()
                .WithCancelingThrough("<Keyboard>/escape")
                .OnComplete(_ => { EndRebind(); SaveBindings(); RebuildBindingRows(LocalPawnEventDispatcher.CurrentPawn); })
                .OnCancel(_ => { EndRebind(); RebuildBindingRows(LocalPawnEventDispatcher.CurrentPawn); })
                .Start();
        }

        static void EndRebind()
        {
            // Disposing frees the operation's resources. Nulling the field and recording the frame
            // drive CapturingRebind.
            _rebind?.Dispose();
            _rebind = null;
            _rebindEndedFrame = Time.frameCount;
        }

        static void CancelRebind()
        {
            _rebind?.Cancel();
        }

        static void SaveBindings()
        {
            BasePlayablePawnLogic pawn = LocalPawnEventDispatcher.CurrentPawn;
            if(pawn == null) return;
            // Overrides are saved per pawn game type as JSON. With no pawn, a completed rebind
            // stays in memory only.
            ClientSettings.Current.SetBindings(pawn.GameType, InputReader.Asset.SaveBindingOverridesAsJson());
            ClientSettings.Save();
        }

        void ResetBindings()
        {
            CancelRebind();
            // Clears every override on the shared asset, then empties the stored JSON for the
            // current game type.
            InputReader.Asset.RemoveAllBindingOverrides();
            BasePlayablePawnLogic pawn = LocalPawnEventDispatcher.CurrentPawn;
            if(pawn != null) ClientSettings.Current.SetBindings(pawn.GameType, "");
            ClientSettings.Save();
            RebuildBindingRows(pawn);
        }

        /// <summary>
        /// For example, 0.756 becomes "76%".
        /// </summary>
        static string Percent(float value) => Mathf.RoundToInt(value * 100f) + "%";
        
        /// <summary>
        /// Starts at -1, which no frame count equals, so CapturingRebind is false before any
        /// rebind.
        /// </summary>
        static int _rebindEndedFrame = -1;

        static void Quit() => Application.Quit();
    }
}
