/*
 * Reads shortcut texts such as "Ctrl+Alt+H" into RegisterHotKey modifier flags and a virtual key,
 * and turns a pressed key combination into the same text, so that Parse(FromKeyEvent(...)) gives
 * the combination back. Modifiers are written in the order Ctrl, Alt, Shift, Win.
 */
using System.Windows.Input;

namespace FloatingBrowser.Windows.Hotkeys;

internal static class ShortcutParser
{
    /// <summary>The RegisterHotKey MOD_ flags, which ModifierKeys shares bit for bit.</summary>
    private const uint ModAlt = 0x1, ModControl = 0x2, ModShift = 0x4, ModWin = 0x8;

    internal static ParsedShortcut Parse(string? text)
    {
        uint modifiers = 0;
        Key? key = null;
        foreach (var raw in (text ?? "").Split('+'))
        {
            var token = raw.Trim();
            switch (token.ToLowerInvariant())
            {
                case "ctrl": case "control": modifiers |= ModControl; break;
                case "alt": modifiers |= ModAlt; break;
                case "shift": modifiers |= ModShift; break;
                case "win": case "windows": modifiers |= ModWin; break;
                default:
                    if (key is not null) throw new FormatException("快捷键只能包含一个非修饰键：" + text);
                    key = ParseKey(token) ?? throw new FormatException("无法识别的按键：" + token);
                    break;
            }
        }
        if (key is null) throw new FormatException("快捷键缺少按键：" + text);
        if (modifiers == 0) throw new FormatException("快捷键需要包含 Ctrl、Alt、Shift 或 Win");
        return new ParsedShortcut { Display = Display((ModifierKeys)modifiers, key.Value), Modifiers = modifiers, VirtualKey = VirtualKey(key.Value) };
    }

    internal static string FromKeyEvent(Key key, ModifierKeys modifiers)
    {
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            throw new FormatException("请在修饰键之外再按一个键");
        if ((modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift | ModifierKeys.Windows)) == 0)
            throw new FormatException("快捷键需要包含 Ctrl、Alt、Shift 或 Win");
        VirtualKey(key);
        return Display(modifiers, key);
    }

    private static string Display(ModifierKeys modifiers, Key key)
    {
        var parts = new List<string>();
        if ((modifiers & ModifierKeys.Control) != 0) parts.Add("Ctrl");
        if ((modifiers & ModifierKeys.Alt) != 0) parts.Add("Alt");
        if ((modifiers & ModifierKeys.Shift) != 0) parts.Add("Shift");
        if ((modifiers & ModifierKeys.Windows) != 0) parts.Add("Win");
        parts.Add(key is >= Key.D0 and <= Key.D9 ? (key - Key.D0).ToString() : key.ToString());
        return string.Join("+", parts);
    }

    /// <summary>A lone digit is the top-row digit key; numbers are not read as enum values.</summary>
    private static Key? ParseKey(string token)
    {
        if (token.Length == 1 && char.IsDigit(token[0])) return Key.D0 + (token[0] - '0');
        if (token.Length == 0 || char.IsDigit(token[0]) || !Enum.TryParse<Key>(token, true, out var key)) return null;
        return key;
    }

    /// <summary>
    /// The WPF Key ranges below run in the same order as the Win32 virtual-key codes they stand for.
    /// </summary>
    private static uint VirtualKey(Key key) => key switch
    {
        >= Key.A and <= Key.Z => 0x41 + (uint)(key - Key.A),
        >= Key.D0 and <= Key.D9 => 0x30 + (uint)(key - Key.D0),
        >= Key.NumPad0 and <= Key.NumPad9 => 0x60 + (uint)(key - Key.NumPad0),
        >= Key.F1 and <= Key.F24 => 0x70 + (uint)(key - Key.F1),
        >= Key.Space and <= Key.Help => 0x20 + (uint)(key - Key.Space),
        _ => throw new FormatException("不支持用作快捷键的按键：" + key)
    };
}

internal sealed class ParsedShortcut
{
    internal string Display { get; set; } = "";
    internal uint Modifiers { get; set; }
    internal uint VirtualKey { get; set; }
}
