using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Input;
using CalveTia.App.Viewer;
using static CalveTia.App.Capture.NativeMethods;

namespace CalveTia.App.Capture;

/// <summary>Injects the viewer's pointer and keys with SendInput, remembering what it holds down.</summary>
[SupportedOSPlatform("windows")]
internal sealed class InputInjector
{
    private const uint Move = 0x0001, Wheel = 0x0800, VirtualDesk = 0x4000, Absolute = 0x8000;
    private const uint ExtendedKey = 0x0001, KeyUp = 0x0002;

    // Indexed by ViewerWindow.ButtonIndex: left, middle, right, X1, X2.
    private static readonly (uint Down, uint Up, int Data)[] Buttons =
        [(0x0002, 0x0004, 0), (0x0020, 0x0040, 0), (0x0008, 0x0010, 0), (0x0080, 0x0100, 1), (0x0080, 0x0100, 2)];

    // Keys whose scan codes carry the E0 prefix; without the flag, e.g. an arrow arrives as a numpad key.
    private static readonly HashSet<int> Extended =
        [0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x2C, 0x2D, 0x2E, 0x5B, 0x5C, 0x5D, 0x6F, 0x90, 0xA3, 0xA5];

    private readonly HashSet<int> _buttons = [];
    private readonly HashSet<int> _keys = [];

    /// <summary>nx, ny are normalised to area, the part of the virtual screen being captured.</summary>
    public void MoveTo(double nx, double ny, Rectangle area) => Send(Pointer(nx, ny, area, 0, 0));

    public void Button(int button, bool down, double nx, double ny, Rectangle area)
    {
        if ((uint)button >= Buttons.Length) return;
        var (downFlag, upFlag, data) = Buttons[button];
        if (down)
        {
            _buttons.Add(button);
            Send(Pointer(nx, ny, area, downFlag, data));
        }
        // The release does not move: the viewer sends it even from outside the image.
        else if (_buttons.Remove(button))
        {
            Send(Mouse(0, 0, upFlag, data));
        }
    }

    /// <summary>Positive notches scroll toward the user, the opposite of WHEEL_DELTA's sign.</summary>
    public void Scroll(double notches) => Send(Mouse(0, 0, Wheel, (int)Math.Round(-notches * 120)));

    public void Key(string? code, bool down)
    {
        if (code is null || WpfKeyMapper.FromCode(code) is not { } key) return;
        int vk = KeyInterop.VirtualKeyFromKey(key);
        if (down)
        {
            _keys.Add(vk);
            SendKey(vk, true);
        }
        else if (_keys.Remove(vk))
        {
            SendKey(vk, false);
        }
    }

    public void ReleaseAll()
    {
        foreach (var vk in _keys) SendKey(vk, false);
        foreach (var button in _buttons) Send(Mouse(0, 0, Buttons[button].Up, Buttons[button].Data));
        _keys.Clear();
        _buttons.Clear();
    }

    private static Input Pointer(double nx, double ny, Rectangle area, uint flags, int data)
    {
        // VIRTUALDESK absolute coordinates run 0..65535 across the whole virtual screen.
        var screen = ScreenCapture.VirtualScreen;
        double x = area.X + Math.Clamp(nx, 0, 1) * (area.Width - 1) - screen.X;
        double y = area.Y + Math.Clamp(ny, 0, 1) * (area.Height - 1) - screen.Y;
        return Mouse(
            (int)Math.Round(x * 65535 / Math.Max(1, screen.Width - 1)),
            (int)Math.Round(y * 65535 / Math.Max(1, screen.Height - 1)),
            flags | Move | Absolute | VirtualDesk, data);
    }

    private static Input Mouse(int dx, int dy, uint flags, int data) =>
        new() { Type = 0, U = new InputUnion { Mouse = new MouseInput { Dx = dx, Dy = dy, MouseData = data, Flags = flags } } };

    private static void SendKey(int vk, bool down) => Send(new Input
    {
        Type = 1,
        U = new InputUnion
        {
            Keyboard = new KeyboardInput
            {
                Vk = (ushort)vk,
                Scan = (ushort)MapVirtualKeyW((uint)vk, 0),
                Flags = (Extended.Contains(vk) ? ExtendedKey : 0) | (down ? 0 : KeyUp),
            }
        }
    });

    private static void Send(Input input) => SendInput(1, [input], Marshal.SizeOf<Input>());
}
