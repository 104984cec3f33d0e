// Stand-in for the game: the HUD, messages, the game menu, the camera and pointer, input buttons,
// localization, and the windows that take the keyboard (each says whether it is up).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden, m_pieceSelectionVisible, m_inRadial;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;
    public static bool InRadial() => instance != null && instance.m_inRadial;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>Every message shown, localized, oldest first.</summary>
    public readonly List<string> m_messages = new List<string>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// This only appends the localized text to m_messages, whereas the game displays the message on
    /// screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => m_messages.Add(Localization.instance.Localize(text));
}

/// <summary>The game menu: Escape opens and closes it.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible;
    }
}

/// <summary>First person: the camera sits at the local player's eye; the pointer is captured unless the menu is up.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (Player.m_localPlayer != null) transform.position = Player.m_localPlayer.m_eye.position;
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show();
        else ZCursor.Hide();
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool Visible { get; private set; }
    public static void Show() => Visible = true;
    public static void Hide() => Visible = false;
}

/// <summary>Named buttons, each bound to a key; there is no gamepad.</summary>
public class ZInput
{
    public static ZInput instance;

    public readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        ["Attack"] = KeyCode.Mouse0, ["Remove"] = KeyCode.Mouse2, ["AltPlace"] = KeyCode.LeftShift,
        ["TabLeft"] = KeyCode.Q, ["TabRight"] = KeyCode.E,
    };

    private static KeyCode Key(string name) => instance != null && instance.m_buttons.TryGetValue(name, out KeyCode k) ? k : KeyCode.None;

    public static bool GetButtonDown(string name) => Key(name) != KeyCode.None && Input.GetKeyDown(Key(name));
    public static bool GetButtonUp(string name) => Key(name) != KeyCode.None && Input.GetKeyUp(Key(name));
    public static bool GetButton(string name) => Key(name) != KeyCode.None && Input.GetKey(Key(name));
    public static bool IsGamepadActive() => false;

    public string GetBoundKeyString(string name, bool emptyNoneKey) =>
        Key(name) != KeyCode.None ? Key(name).ToString() : emptyNoneKey ? "" : KeyCode.None.ToString();
}

/// <summary>Turns $tokens into English words (see Content); unknown tokens stay as they are.</summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();

    /// <summary>
    /// A token with no word here keeps its $ form, unlike the game, which shows missing words in
    /// brackets.
    /// </summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => Content.Words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Chat
{
    public static Chat instance;
    public bool m_focused;
    public bool HasFocus() => m_focused;
}

public class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class InventoryGui
{
    public static InventoryGui instance;
    public Container m_currentContainer;
    public bool m_visible;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Minimap
{
    public static bool m_open;
    public static bool IsOpen() => m_open;
}

public class StoreGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}
