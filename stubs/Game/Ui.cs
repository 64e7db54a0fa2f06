// Stand-in for the game's interface: the pause menu (Menu), the text prompt (TextInput), HUD messages (MessageHud),
// the console and chat (Terminal, Console, Chat), the camera and the player's controls (GameCamera,
// PlayerController), the game's input and cursor wrappers (ZInput, ZCursor) and its translations (Localization,
// Localize).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

/// <summary>The pause menu: Escape opens and closes it, and it pauses the game while open.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    private void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape) || Console.IsVisible() || TextInput.IsVisible()
            || (Chat.instance != null && Chat.instance.HasFocus())) return;
        if (m_visible) Hide(); else Show();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        m_visible = true;
        Game.Pause();
    }

    public void Hide()
    {
        m_visible = false;
        Game.Unpause();
    }
}

/// <summary>The game's text prompt; its panel shows while the game asks for a line of text.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeInHierarchy;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1 }

    public static MessageHud instance;
    internal readonly List<string> m_messages = new List<string>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool queued = false, bool localize = true)
    {
        if (localize && Localization.instance != null) text = Localization.instance.Localize(text);
        m_messages.Add(amount > 0 ? text + " x" + amount : text);
    }
}

/// <summary>A text window that takes commands: the console, or the chat.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;

        /// <summary>Registers the command under its name, replacing one of the same name.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    internal readonly List<string> m_lines = new List<string>();

    public void AddString(string text) => m_lines.Add(text);

    /// <summary>Runs a typed line: its first word names the command, the words after it are its arguments.</summary>
    public void TryRunCommand(string text)
    {
        string[] args = text.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + args[0]);
            return;
        }
        command.RunAction(new ConsoleEventArgs { Context = this });
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;

    private void Awake() => instance = this;

    public bool HasFocus() => m_focused;
}

/// <summary>The camera behind the player: the scroll wheel zooms it, and it holds the cursor while no menu wants it.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 8f;

    private void Awake() => instance = this;

    private void LateUpdate()
    {
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), m_minDistance, m_maxDistance);
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || TextInput.IsVisible() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show(); else ZCursor.Hide();
    }
}

/// <summary>Walks the player with W, A, S and D, unless a menu or text field has the input.</summary>
public class PlayerController : MonoBehaviour
{
    public float m_speed = 4f;

    private void FixedUpdate()
    {
        if (InInventoryEtc()) return;
        Vector3 move = Vector3.zero;
        if (ZInput.GetKey(KeyCode.W)) move.z += 1f;
        if (ZInput.GetKey(KeyCode.S)) move.z -= 1f;
        if (ZInput.GetKey(KeyCode.D)) move.x += 1f;
        if (ZInput.GetKey(KeyCode.A)) move.x -= 1f;
        transform.position += move * (m_speed * Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InInventoryEtc() => Menu.IsVisible() || TextInput.IsVisible() || Console.IsVisible()
        || (Chat.instance != null && Chat.instance.HasFocus());
}

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key) => Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public static class ZCursor
{
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }
    public static void Show() => Cursor.visible = true;
    public static void Hide() => Cursor.visible = false;
}

/// <summary>The words of the game's language: each $key in a text is replaced by its word, or by [key] when the
/// language has none.</summary>
public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private static readonly Regex s_key = new Regex(@"\$[A-Za-z0-9_]+");

    public void AddWord(string key, string text) => m_words[key.TrimStart('$')] = text;

    public string Localize(string text) => string.IsNullOrEmpty(text) ? text
        : s_key.Replace(text, m => m_words.TryGetValue(m.Value.Substring(1), out string word) ? word : "[" + m.Value.Substring(1) + "]");
}

/// <summary>Put on a text, translates it when it first shows.</summary>
public class Localize : MonoBehaviour
{
    private void Start()
    {
        TMP_Text text = GetComponent<TMP_Text>();
        if (text != null && Localization.instance != null) text.text = Localization.instance.Localize(text.text);
    }
}
