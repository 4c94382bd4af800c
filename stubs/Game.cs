// Stand-in for the game's own UI classes that the plugin calls: the map with its plain UI, the
// local player, key input, chat, the console and the dialogs. The host sets the state they answer
// from; the map's Update and OnDestroy are empty, for the plugin's patches.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon4 }

    public class PinData
    {
        public string m_name;
        public Vector3 m_pos;
        public PinType m_type;
        public bool m_save;
    }

    public MapMode m_mode;
    public bool m_inTextInput;
    public GameObject m_largeRoot, m_smallRoot, m_sharedMapHint;
    public RawImage m_mapImageLarge, m_mapImageSmall;
    public Toggle m_publicPosition;
    public TMP_Text m_biomeNameLarge;
    public float m_pixelSize = 64f;
    public int m_textureSize = 256;
    public readonly List<PinData> m_pins = new List<PinData>();
    private static Minimap m_instance;

    public static bool InTextInput() => m_instance != null && m_instance.m_inTextInput;

    private void Awake()
    {
        m_instance = this;
        m_largeRoot = Ui("LargeRoot", transform, 1920f, 1080f, 0f);
        m_smallRoot = Ui("SmallRoot", transform, 256f, 256f, 0f);
        m_mapImageLarge = Ui("Map", m_largeRoot.transform, 1000f, 1000f, 0f, typeof(RawImage)).GetComponent<RawImage>();
        m_mapImageSmall = Ui("Map", m_smallRoot.transform, 256f, 256f, 0f, typeof(RawImage)).GetComponent<RawImage>();
        m_biomeNameLarge = Ui("BiomeName", m_largeRoot.transform, 300f, 40f, 500f, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        m_biomeNameLarge.font = new TMP_FontAsset();
        var publicRow = Ui("PublicPosition", m_largeRoot.transform, 300f, 30f, -400f).transform;
        m_publicPosition = Ui("Toggle", publicRow, 24f, 24f, 0f, typeof(Toggle)).GetComponent<Toggle>();
        Ui("Label", publicRow, 250f, 24f, 0f, typeof(TextMeshProUGUI), typeof(Localize)).GetComponent<TMP_Text>().text = "Visible to other players";
        Ui("GamepadHint", publicRow, 24f, 24f, 0f, typeof(UIGamePad)).GetComponent<UIGamePad>().m_hint = Ui("Key", publicRow, 24f, 24f, 0f);
        var sharedRow = Ui("SharedMap", m_largeRoot.transform, 300f, 30f, -360f);
        m_sharedMapHint = Ui("Hint", sharedRow.transform, 24f, 24f, 0f);
        sharedRow.SetActive(false);
    }

    private static GameObject Ui(string name, Transform parent, float width, float height, float y, params Type[] components)
    {
        var go = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(width, height);
        rect.localPosition = new Vector3(0f, y, 0f);
        return go;
    }

    public void Update() { }

    private void OnDestroy() { }

    /// <summary>
    /// The isChecked argument is dropped in this stub; the game stores it on the pin as its checked
    /// state.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_name = name, m_pos = pos, m_type = type, m_save = save };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class Localize : MonoBehaviour { }
public class UIGamePad : MonoBehaviour { public GameObject m_hint; }
public class MessageHud { public enum MessageType { TopLeft } }

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    /// <summary>
    /// This stub prints the message to standard output; the game shows it through its message HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => System.Console.WriteLine(msg);
}

public static class ZInput
{
    public static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
    public static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();

    public static bool GetKey(KeyCode key, bool logWarning = true) => s_held.Contains(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_pressed.Contains(key);
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;

    private void Awake() => instance = this;
    public bool HasFocus() => m_hasFocus;
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public class ConsoleEventArgs
    {
        public readonly string[] Args;
        public readonly Terminal Context;

        public ConsoleEventArgs(string line, Terminal context) { Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries); Context = context; }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public readonly ConsoleEvent Action;

        public ConsoleCommand(string command, string description, ConsoleEvent action) { Action = action; commands[command] = this; }
    }

    public void InitTerminal() { }

    public void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length > 0 && commands.TryGetValue(args[0], out var command))
            command.Action(args);
    }

    public void AddString(string text) => System.Console.WriteLine(text);
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    private void Awake()
    {
        instance = this;
        InitTerminal();
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public static class TextInput
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class Menu
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}
