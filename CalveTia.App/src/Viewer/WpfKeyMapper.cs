/*
 * Builds one Key-to-code table once, when the type initializes, and derives the reverse table from
 * it, so both directions use the same pairs.
 */
using System.Windows.Input;

namespace CalveTia.App.Viewer;

/// <summary>
/// Maps WPF logical <see cref="Key"/> values to the same string names the browser viewer's
/// KeyboardEvent.code uses.
/// </summary>
internal static class WpfKeyMapper
{
    /// <summary>
    /// Keys missing from the table yield null from ToCode, which the viewer takes as a key not to
    /// send.
    /// </summary>
    private static readonly Dictionary<Key, string> Map = Build();

    public static string? ToCode(Key key) => Map.GetValueOrDefault(key);

    /// <summary>The agent's inverse of ToCode.</summary>
    public static Key? FromCode(string code) => Codes.TryGetValue(code, out var key) ? key : null;

    /// <summary>
    /// Static fields initialize in textual order, so this must stay below Map; ToDictionary throws
    /// if two keys share a code, so every code added in Build must be unique.
    /// </summary>
    private static readonly Dictionary<string, Key> Codes = Map.ToDictionary(p => p.Value, p => p.Key);

    private static Dictionary<Key, string> Build()
    {
        var d = new Dictionary<Key, string>();
        // Relies on Key.A to Key.Z being consecutive enum values; i = 2 maps Key.C to "KeyC".
        for (int i = 0; i < 26; i++)
        {
            d[(Key)((int)Key.A + i)] = "Key" + (char)('A' + i);
        }
        for (int i = 0; i <= 9; i++)
        {
            d[(Key)((int)Key.D0 + i)] = "Digit" + i;
        }
        for (int i = 0; i <= 9; i++)
        {
            d[(Key)((int)Key.NumPad0 + i)] = "Numpad" + i;
        }
        // F keys are counted from 1 while the offset from F1 starts at 0; i = 3 maps Key.F1 + 2,
        // which is F3, to "F3".
        for (int i = 1; i <= 24; i++)
        {
            d[(Key)((int)Key.F1 + i - 1)] = "F" + i;
        }

        // These are the numeric keypad operator keys, which take Numpad names rather than the
        // main-row names used below.
        d[Key.Add] = "NumpadAdd";
        d[Key.Subtract] = "NumpadSubtract";
        d[Key.Multiply] = "NumpadMultiply";
        d[Key.Divide] = "NumpadDivide";
        d[Key.Decimal] = "NumpadDecimal";
        d[Key.NumLock] = "NumLock";

        d[Key.Return] = "Enter";
        d[Key.Escape] = "Escape";
        d[Key.Back] = "Backspace";
        d[Key.Tab] = "Tab";
        d[Key.Space] = "Space";

        d[Key.OemMinus] = "Minus";
        d[Key.OemPlus] = "Equal";
        d[Key.OemOpenBrackets] = "BracketLeft";
        d[Key.OemCloseBrackets] = "BracketRight";
        // OemBackslash is the ISO key between left Shift and Z, which KeyboardEvent.code names
        // IntlBackslash.
        d[Key.OemPipe] = "Backslash";
        d[Key.OemBackslash] = "IntlBackslash";
        d[Key.OemSemicolon] = "Semicolon";
        d[Key.OemQuotes] = "Quote";
        d[Key.OemComma] = "Comma";
        d[Key.OemPeriod] = "Period";
        d[Key.OemQuestion] = "Slash";
        d[Key.OemTilde] = "Backquote";

        d[Key.CapsLock] = "CapsLock";
        d[Key.Scroll] = "ScrollLock";
        d[Key.Pause] = "Pause";

        d[Key.LeftShift] = "ShiftLeft";
        d[Key.RightShift] = "ShiftRight";
        d[Key.LeftCtrl] = "ControlLeft";
        d[Key.RightCtrl] = "ControlRight";
        d[Key.LeftAlt] = "AltLeft";
        d[Key.RightAlt] = "AltRight";
        d[Key.LWin] = "MetaLeft";
        d[Key.RWin] = "MetaRight";
        d[Key.Apps] = "ContextMenu";

        d[Key.Left] = "ArrowLeft";
        d[Key.Up] = "ArrowUp";
        d[Key.Right] = "ArrowRight";
        d[Key.Down] = "ArrowDown";
        d[Key.Insert] = "Insert";
        d[Key.Delete] = "Delete";
        d[Key.Home] = "Home";
        d[Key.End] = "End";
        d[Key.PageUp] = "PageUp";
        d[Key.PageDown] = "PageDown";
        d[Key.Snapshot] = "PrintScreen";

        return d;
    }
}
