/*
 * Represents a keyboard shortcut as a key plus Ctrl/Alt/Shift modifiers and converts it to and
 * from text. Gestures come from saved text through TryParse or from live key input through
 * TryFromInput. Both paths end in Normalize, which drops any other modifier bits before gestures
 * are compared. ToStorageString writes the form that TryParse reads back.
 */
using System.Windows.Input;

namespace GlassVideoPlayer;

internal sealed record HotkeyGesture(Key Key, ModifierKeys Modifiers = ModifierKeys.None)
{
    private const ModifierKeys SupportedModifiers =
        ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift;

    /// <summary>
    /// Record equality also compares Modifiers, so a gesture carrying the Windows flag would never
    /// equal the same Ctrl/Alt/Shift gesture unless it is masked here first.
    /// </summary>
    public HotkeyGesture Normalize() => this with { Modifiers = Modifiers & SupportedModifiers };

    /// <summary>
    /// Modifiers are always written in Ctrl, Alt, Shift order before the key name, so equal
    /// gestures give identical text: Shift|Control with Key.S becomes "Ctrl+Shift+S".
    /// </summary>
    public string ToStorageString()
    {
        var parts = new List<string>();
        var modifiers = Modifiers & SupportedModifiers;
        if (modifiers.HasFlag(ModifierKeys.Control))
            parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt))
            parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift))
            parts.Add("Shift");
        parts.Add(Key.ToString());
        return string.Join("+", parts);
    }

    /// <summary>
    /// Uses the same modifier order as the storage form, with spaced pluses and friendlier key
    /// names. TryParse cannot read the result back, because arrow symbols or "Num 0" are not Key
    /// names.
    /// </summary>
    public string ToDisplayString()
    {
        var parts = new List<string>();
        var modifiers = Modifiers & SupportedModifiers;
        if (modifiers.HasFlag(ModifierKeys.Control))
            parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt))
            parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift))
            parts.Add("Shift");
        parts.Add(GetKeyDisplayName(Key));
        return string.Join(" + ", parts);
    }

    /// <summary>
    /// Every part except the last must be a modifier name, matched case-insensitively and with
    /// "control" also accepted. The last part must name a non-modifier Key. Any other word fails
    /// the whole parse: "ctrl+Shift+S" gives Control|Shift with Key.S, while "Win+S" returns false.
    /// </summary>
    public static bool TryParse(string? value, out HotkeyGesture gesture)
    {
        gesture = new HotkeyGesture(Key.None);
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Empty pieces are removed, so doubled or trailing pluses are skipped rather than
        // rejected.
        var parts = value.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return false;

        var modifiers = ModifierKeys.None;
        for (var index = 0; index < parts.Length - 1; index++)
        {
            switch (parts[index].ToLowerInvariant())
            {
                case "ctrl":
                case "control":
                    modifiers |= ModifierKeys.Control;
                    break;
                case "alt":
                    modifiers |= ModifierKeys.Alt;
                    break;
                case "shift":
                    modifiers |= ModifierKeys.Shift;
                    break;
                default:
                    return false;
            }
        }

        if (!Enum.TryParse(parts[^1], ignoreCase: true, out Key key) ||
            key is Key.None || IsModifierKey(key))
            return false;

        gesture = new HotkeyGesture(key, modifiers).Normalize();
        return true;
    }

    public static bool TryFromInput(Key key, ModifierKeys modifiers, out HotkeyGesture gesture)
    {
        gesture = new HotkeyGesture(Key.None);
        // Modifier-only presses and keys reported as IME, dead-key or Key.System are refused. An
        // Alt combination therefore succeeds only when the caller passes the real key instead of
        // Key.System.
        if (key is Key.None or Key.ImeProcessed or Key.DeadCharProcessed or Key.System ||
            IsModifierKey(key))
            return false;

        gesture = new HotkeyGesture(key, modifiers).Normalize();
        return true;
    }

    private static bool IsModifierKey(Key key) =>
        key is Key.LWin or Key.RWin or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or
               Key.LeftShift or Key.RightShift;

    private static string GetKeyDisplayName(Key key) => key switch
    {
        Key.D0 => "0",
        Key.D1 => "1",
        Key.D2 => "2",
        Key.D3 => "3",
        Key.D4 => "4",
        Key.D5 => "5",
        Key.D6 => "6",
        Key.D7 => "7",
        Key.D8 => "8",
        Key.D9 => "9",
        Key.Space => "Space",
        Key.Left => "←",
        Key.Right => "→",
        Key.Up => "↑",
        Key.Down => "↓",
        Key.OemTilde => "Ё / `",
        Key.OemPlus => "+",
        Key.OemMinus => "−",
        Key.OemOpenBrackets => "[",
        Key.OemCloseBrackets => "]",
        Key.OemComma => ",",
        Key.OemPeriod => ".",
        Key.Add => "Num +",
        Key.Subtract => "Num −",
        Key.NumPad0 => "Num 0",
        Key.NumPad1 => "Num 1",
        Key.NumPad2 => "Num 2",
        Key.NumPad3 => "Num 3",
        Key.NumPad4 => "Num 4",
        Key.NumPad5 => "Num 5",
        Key.NumPad6 => "Num 6",
        Key.NumPad7 => "Num 7",
        Key.NumPad8 => "Num 8",
        Key.NumPad9 => "Num 9",
        Key.Enter => "Enter",
        Key.Back => "Backspace",
        Key.Delete => "Delete",
        Key.PageUp => "Page Up",
        Key.PageDown => "Page Down",
        _ => key.ToString()
    };
}

/// <summary>
/// Describes one bindable action. KeyBindingRules.Validate enforces the flags: a critical action
/// must stay bound, and a locked one must keep its DefaultGesture.
/// </summary>
internal sealed record KeyBindingDefinition(
    string Id,
    string Category,
    string DisplayName,
    HotkeyGesture? DefaultGesture,
    HotkeyGesture? MinimalGesture,
    Action Execute,
    bool IsCritical = false,
    bool IsLocked = false,
    string EnglishName = "",
    string SearchKeywords = "");
