using System.Runtime.Versioning;
using static CalveTia.App.Capture.NativeMethods;

namespace CalveTia.App.Capture;

/// <summary>
/// Keeps the calling thread on the desktop that receives input, so capture and injected input
/// follow the user to Winlogon or a UAC prompt and back.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class InputDesktop : IDisposable
{
    private readonly IntPtr _home = GetThreadDesktop(GetCurrentThreadId());
    private IntPtr _current;

    public string? Name { get; private set; }

    /// <summary>True when the thread moved to another desktop.</summary>
    public bool Follow()
    {
        // Opening can fail without the rights for a secure desktop; the thread then stays where it is.
        var desktop = OpenInputDesktop(0, false, MaximumAllowed);
        if (desktop == IntPtr.Zero) return false;
        var buffer = new char[256];
        var name = GetUserObjectInformationW(desktop, 2, buffer, buffer.Length * 2, out _)
            ? new string(buffer).TrimEnd('\0') : null;
        if (name == Name || !SetThreadDesktop(desktop))
        {
            CloseDesktop(desktop);
            return false;
        }
        if (_current != IntPtr.Zero) CloseDesktop(_current);
        _current = desktop;
        Name = name;
        return true;
    }

    public void Dispose()
    {
        // A desktop in use by a thread cannot be closed, so the thread goes back home first.
        if (_current == IntPtr.Zero) return;
        SetThreadDesktop(_home);
        CloseDesktop(_current);
        _current = IntPtr.Zero;
    }
}
