// Stand-in for Valheim's text and UI side (Localization, MessageHud, Chat, Console, Menu, TextInput)
// and its Hoverable / Interactable interfaces. Centre messages are printed; no text field has focus.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>Replaces each $token with the chosen language's text, English where that lacks it.</summary>
public class Localization
{
    private static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");
    private readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";

    public static Localization instance { get; } = new Localization();

    public void SetLanguage(string language) { m_language = language; }

    public void AddWord(string language, string key, string text)
    {
        if (!m_languages.TryGetValue(language, out Dictionary<string, string> words))
            m_languages[language] = words = new Dictionary<string, string>();
        words[key] = text;
    }

    public string Localize(string text)
    {
        return s_token.Replace(text, m => Word(m_language, m.Groups[1].Value) ?? Word("English", m.Groups[1].Value) ?? m.Value);
    }

    private string Word(string language, string key)
    {
        return m_languages.TryGetValue(language, out Dictionary<string, string> words) &&
               words.TryGetValue(key, out string text) ? text : null;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0)
    {
        string shown = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        System.Console.WriteLine((type == MessageType.Center ? "[message] " : "[corner] ") + shown);
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool HasFocus() { return false; }
}

public class Console : MonoBehaviour
{
    /// <summary>
    /// This is always false in this stub, while the game's reports whether its console is shown.
    /// </summary>
    public static bool IsVisible() { return false; }
}

public class Menu : MonoBehaviour
{
    /// <summary>
    /// This is always false in this stub, while the game's reports whether its in-game menu is
    /// open.
    /// </summary>
    public static bool IsVisible() { return false; }
}

public class TextInput : MonoBehaviour
{
    public static bool IsVisible() { return false; }
}
