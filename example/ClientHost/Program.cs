// The host's part of the client, what Unity does to start it: the scenes' contents, the runtime initializers and the player loop.
// Usage: dotnet run --project example/ClientHost [--seconds N] [--hold KEY]... [--game Koth|Halls|Climber] [--look YAW,PITCH]
// [--tap KEY | --click PATH[=VALUE] | --drag PANEL:INDEX,[PANEL:INDEX]]...; the registry comes from WW_REGISTRY_URL. --look turns the
// camera (the player's mouse) when the local pawn appears; the taps (e to interact), clicks and drags follow in their order, one a second,
// the first a second later. --hold and --tap also take the mouse's buttons (leftButton, rightButton).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Stopwatch = System.Diagnostics.Stopwatch;
using Code.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

static class Program
{
    private const float FrameSeconds = 1f / 60f;

    private static void Main(string[] args)
    {
        float seconds = float.PositiveInfinity;
        GameType? startGame = null;
        var heldKeys = new List<string>();
        var steps = new List<(string Option, string Value)>();
        Vector2? look = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--seconds")
                seconds = float.Parse(args[i + 1], CultureInfo.InvariantCulture);
            else if (args[i] == "--hold")
                heldKeys.Add(args[i + 1]);
            else if (args[i] == "--game")
                startGame = Enum.Parse<GameType>(args[i + 1], true);
            else if (args[i] == "--look")
                look = new Vector2(float.Parse(args[i + 1].Split(',')[0], CultureInfo.InvariantCulture),
                    float.Parse(args[i + 1].Split(',')[1], CultureInfo.InvariantCulture));
            else if (args[i] == "--tap" || args[i] == "--click" || args[i] == "--drag")
                steps.Add((args[i], args[i + 1]));
        }

        SceneManager.Register("BootScene", () =>
        {
            // The scene's serialized values are set before Awake, as Unity loads them.
            var sceneChanging = new GameObject("SceneChangingManager");
            sceneChanging.SetActive(false);
            var manager = sceneChanging.AddComponent<SceneChangingManager>();
            if (startGame.HasValue)
                typeof(SceneChangingManager).GetField("_startGame", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(manager, startGame.Value);
            sceneChanging.SetActive(true);
            new GameObject("AddressableCache").AddComponent<AddressableCache>();
        });
        SceneManager.Register("MenuScene", () => { });
        SceneManager.Register("ClientScene", () =>
        {
            new GameObject("ClientLogic").AddComponent<ClientLogic>();
            new GameObject("UI").AddComponent<UIManager>();
        });

        EngineLoop.RunRuntimeInitializers(typeof(ClientLogic).Assembly);
        SceneManager.LoadScene("BootScene");

        var clock = Stopwatch.StartNew();
        bool holding = false;
        int firstStepFrame = -1;
        string shownUI = null;
        for (int frame = 1; frame * FrameSeconds <= seconds; frame++)
        {
            EngineLoop.Step(FrameSeconds);
            BasePlayablePawnLogic pawn = LocalPawnEventDispatcher.CurrentPawn;
            if (pawn != null && !holding)
            {
                holding = true;
                foreach (string key in heldKeys)
                    Button(key).SetPressed(true);
                if (look.HasValue)
                {
                    pawn.View.CurrentLook = look.Value;
                    pawn.View.ApplyLookNow();
                }
                firstStepFrame = frame + 60;
                Debug.Log($"[Host] local pawn {pawn}, holding [{string.Join(", ", heldKeys)}]");
            }
            int step = frame - firstStepFrame;
            if (firstStepFrame > 0 && step >= 0 && step / 60 < steps.Count && step % 60 <= 1)
            {
                (string option, string value) = steps[step / 60];
                if (option == "--tap")
                    Button(value).SetPressed(step % 60 == 0);
                else if (step % 60 == 0 && option == "--click")
                    Click(value);
                else if (step % 60 == 0)
                    Drag(value);
            }
            if (frame % 60 == 0)
                Debug.Log(pawn != null
                    ? $"[Host] local pawn {pawn} at {pawn.Position}, primary world {ClientLogic.Primary?.Game}"
                    : $"[Host] {SceneManager.GetActiveScene().name}: no local pawn yet");
            if (frame % 60 == 0)
                LogVoices();
            string ui = frame % 60 == 0 && UIManager.Instance != null ? DescribeUI(UIManager.Instance.transform, pawn) : shownUI;
            if (ui != shownUI)
                Debug.Log($"[Host] UI {shownUI = ui}");
            int ahead = (int)((frame * FrameSeconds - clock.Elapsed.TotalSeconds) * 1000);
            if (ahead > 0)
                Thread.Sleep(ahead);
        }
        // Quitting destroys the scene, so the worlds disconnect.
        if (ClientLogic.Instance != null)
            UnityEngine.Object.DestroyImmediate(ClientLogic.Instance.gameObject);
    }

    // A key, or one of the mouse's buttons by its control name.
    private static ButtonControl Button(string name) =>
        (ButtonControl)(name.EndsWith("Button") ? Mouse.current[name] : Keyboard.current[name]);

    // What the EventSystem does when the player clicks the shown control whose path under the UI ends with PATH: a button's onClick,
    // a slider's or dropdown's value set to VALUE, a toggle flipped.
    private static void Click(string target)
    {
        string[] pathValue = target.Split('=');
        Selectable control = UIManager.Instance.GetComponentsInChildren<Selectable>().FirstOrDefault(c => PathUnderUI(c.transform).EndsWith("/" + pathValue[0]));
        Debug.Log($"[Host] click {target}{(control == null ? ": no shown control" : "")}");
        if (control is Button button)
            button.onClick.Invoke();
        else if (control is Slider slider)
            slider.value = float.Parse(pathValue[1], CultureInfo.InvariantCulture);
        else if (control is TMP_Dropdown dropdown)
            dropdown.value = int.Parse(pathValue[1]);
        else if (control is Toggle toggle)
            toggle.isOn = !toggle.isOn;
    }

    private static string PathUnderUI(Transform t) => t == UIManager.Instance.transform ? "" : PathUnderUI(t.parent) + "/" + t.name;

    // What the EventSystem does when the player drags one shown slot (PANEL:INDEX) onto another, or out of every panel when TO is empty.
    private static void Drag(string fromTo)
    {
        string[] ends = fromTo.Split(',');
        BaseInventorySlotUI from = Slot(ends[0]), to = ends[1] == "" ? null : Slot(ends[1]);
        bool missing = from == null || to == null && ends[1] != "";
        Debug.Log($"[Host] drag {fromTo}{(missing ? ": no shown slot" : "")}");
        if (missing)
            return;
        var pointer = new PointerEventData { pointerCurrentRaycast = new RaycastResult { gameObject = to?.gameObject } };
        from.OnBeginDrag(pointer);
        to?.OnDrop(pointer);
        from.OnEndDrag(pointer);
    }

    private static BaseInventorySlotUI Slot(string panelIndex) => UIManager.Instance.GetComponentsInChildren<InventoryPanel>()
        .Where(p => p.name.Replace("(Clone)", "") == panelIndex.Split(':')[0])
        .SelectMany(p => p.GetComponentsInChildren<BaseInventorySlotUI>())
        .FirstOrDefault(s => s.InventoryIndex.ToString() == panelIndex.Split(':')[1]);

    // The voices VoiceManager plays on the other players' pawns, with the loudest sample decoded into each.
    private static void LogVoices()
    {
        if (ClientLogic.Primary?.Manager == null)
            return;
        foreach (BasePlayablePawnLogic pawn in ClientLogic.Primary.Manager.GetEntities<BasePlayablePawnLogic>())
        {
            AudioSource voice = pawn.UnityObject?.transform.Find("Voice")?.GetComponent<AudioSource>();
            if (voice == null)
                continue;
            var samples = new float[voice.clip.samples];
            voice.clip.GetData(samples, 0);
            float peak = 0f;
            foreach (float sample in samples)
                peak = Mathf.Max(peak, Mathf.Abs(sample));
            Debug.Log($"[Host] voice of player {pawn.OwnerId} on {pawn}: {(voice.isPlaying ? "playing" : "stopped")}, peak {peak:0.00}");
        }
    }

    // Logged when it changes: the open layers and what their views show: the crosshair, each shown slot (index, icon key, count; * when not
    // the local pawn's), the escape menu's open tab and its binding rows.
    private static string DescribeUI(Transform ui, BasePlayablePawnLogic pawn)
    {
        string Slots(Component view) => string.Join(" ", view.GetComponentsInChildren<BaseInventorySlotUI>().Select(s =>
            $"{s.InventoryIndex}{(pawn != null && s.InventoryReference == pawn.InventoryRef ? "" : "*")}:{(s.transform.Find("Icon").GetComponent<Image>().enabled ? s.IconSprite?.name : "")} {s.GetComponentInChildren<TMP_Text>()?.text}".TrimEnd()));
        var parts = new List<string> { "open [" + string.Join(", ", Enum.GetValues<UILayerName>().Where(UIManager.GetLayerEnabled)) + "]" };
        parts.AddRange(ui.GetComponentsInChildren<CrosshairUI>().Select(c => "crosshair"));
        parts.AddRange(ui.GetComponentsInChildren<HotbarUIElement>().Select(h => $"hotbar [{Slots(h)}]"));
        parts.AddRange(ui.GetComponentsInChildren<InventoryPanel>().Select(p => $"panel {p.name} [{Slots(p)}]"));
        parts.AddRange(ui.GetComponentsInChildren<EscapeMenu>().Select(m =>
            $"escape tab {m.transform.Cast<Transform>().First(t => t.gameObject.activeSelf && t.childCount > 0).name} rows [" +
            string.Join(", ", m.GetComponentsInChildren<BindingRowUI>(true).Select(r => $"{r.name}={r.GetComponentsInChildren<TMP_Text>(true)[1].text}")) + "]"));
        return string.Join("; ", parts);
    }
}
