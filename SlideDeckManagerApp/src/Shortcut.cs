using System;
using Avalonia.Input;

namespace SlideDeckManager.App;

/// <summary>Keyboard shortcut names as shown to the user, per platform.</summary>
public static class Shortcut
{
    public static bool IsMac => OperatingSystem.IsMacOS();

    public static KeyModifiers Mod => IsMac ? KeyModifiers.Meta : KeyModifiers.Control;

    /// <summary>
    /// Label("S") gives "⌘S" on macOS and "Ctrl+S" elsewhere.
    /// </summary>
    public static string Label(string key) => IsMac ? "⌘" + (key == "Enter" ? "↩" : key) : "Ctrl+" + key;

    public static string With(string text, string key) => text + "   " + Label(key);
}
