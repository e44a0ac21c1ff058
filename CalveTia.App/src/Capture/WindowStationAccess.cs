using System.ComponentModel;
using System.Runtime.Versioning;
using static CalveTia.App.Capture.NativeMethods;

namespace CalveTia.App.Capture;

[SupportedOSPlatform("windows")]
public static class WindowStationAccess
{
    /// <summary>
    /// A service starts on a non-interactive window station, where the input desktops capture and
    /// input need do not exist; status is the reason when this returns false.
    /// </summary>
    public static bool TryAttachToInteractiveWindowStation(out string status)
    {
        var station = OpenWindowStationW("WinSta0", false, MaximumAllowed);
        if (station != IntPtr.Zero && SetProcessWindowStation(station))
        {
            // The handle stays open: the process now lives on this station.
            status = "";
            return true;
        }
        status = new Win32Exception().Message;
        if (station != IntPtr.Zero) CloseWindowStation(station);
        return false;
    }
}
