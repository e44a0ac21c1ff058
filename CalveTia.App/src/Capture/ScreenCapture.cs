using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using CalveTia.Contracts;
using static CalveTia.App.Capture.NativeMethods;

namespace CalveTia.App.Capture;

/// <summary>
/// Grabs an area of the virtual screen with GDI and encodes what changed since the last grab.
/// GDI+ encodes the JPEG because WPF imaging would give this thread a Dispatcher window, after
/// which SetThreadDesktop fails.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class ScreenCapture : IDisposable
{
    private static readonly ImageCodecInfo Jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    private IntPtr _dib;
    private IntPtr _bits;
    private Size _size;
    private byte[] _current = [];
    private byte[] _previous = [];

    public static Rectangle VirtualScreen => new(GetSystemMetrics(76), GetSystemMetrics(77), GetSystemMetrics(78), GetSystemMetrics(79));

    public static List<MonitorInfo> Monitors()
    {
        var list = new List<MonitorInfo>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr _, IntPtr _, ref Rect r, IntPtr _) =>
        {
            // The primary monitor is the one at the virtual screen's origin.
            list.Add(new MonitorInfo(list.Count, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top, r.Left == 0 && r.Top == 0));
            return true;
        }, IntPtr.Zero);
        return list;
    }

    /// <summary>FrameHeader + JPEG of the changed part of area (all of it when whole), or null when nothing changed.</summary>
    public byte[]? Next(Rectangle area, int quality, bool whole)
    {
        if (area.Size != _size)
        {
            Allocate(area.Size);
            whole = true;
        }

        // The screen DC is taken per grab because it belongs to the desktop the thread is on now.
        var screen = GetDC(IntPtr.Zero);
        if (screen == IntPtr.Zero) throw new Win32Exception();
        var memory = CreateCompatibleDC(screen);
        try
        {
            if (memory == IntPtr.Zero) throw new Win32Exception();
            var old = SelectObject(memory, _dib);
            var copied = BitBlt(memory, 0, 0, _size.Width, _size.Height, screen, area.X, area.Y, SrcCopy | CaptureBlt);
            SelectObject(memory, old);
            if (!copied) throw new Win32Exception();
        }
        finally
        {
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
        GdiFlush();
        Marshal.Copy(_bits, _current, 0, _current.Length);

        var changed = whole ? new Rectangle(Point.Empty, _size) : Changed();
        var frame = changed.IsEmpty ? null : Encode(changed, quality);
        (_previous, _current) = (_current, _previous);
        return frame;
    }

    private void Allocate(Size size)
    {
        Dispose();
        var header = new BitmapInfoHeader { Size = 40, Width = size.Width, Height = -size.Height, Planes = 1, BitCount = 32 };
        // A negative height makes the rows top-down, the order FrameHeader and the JPEG use.
        _dib = CreateDIBSection(IntPtr.Zero, ref header, 0, out _bits, IntPtr.Zero, 0);
        if (_dib == IntPtr.Zero) throw new Win32Exception();
        _current = new byte[size.Width * size.Height * 4];
        _previous = new byte[_current.Length];
        _size = size;
    }

    private Rectangle Changed()
    {
        int width = _size.Width, left = width, right = -1, top = -1, bottom = -1;
        var current = MemoryMarshal.Cast<byte, int>(_current);
        var previous = MemoryMarshal.Cast<byte, int>(_previous);
        for (int y = 0; y < _size.Height; y++)
        {
            var a = current.Slice(y * width, width);
            var b = previous.Slice(y * width, width);
            int first = a.CommonPrefixLength(b);
            if (first == width) continue;
            int last = width - 1;
            while (a[last] == b[last]) last--;
            if (top < 0) top = y;
            bottom = y;
            left = Math.Min(left, first);
            right = Math.Max(right, last);
        }
        return top < 0 ? Rectangle.Empty : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
    }

    private byte[] Encode(Rectangle r, int quality)
    {
        // The DIB still holds this grab, so GDI+ reads the patch in place through the full-width stride.
        int stride = _size.Width * 4;
        using var bitmap = new Bitmap(r.Width, r.Height, stride, PixelFormat.Format32bppRgb, _bits + r.Y * stride + r.X * 4);
        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
        using var stream = new MemoryStream();
        stream.SetLength(FrameHeader.Size);
        stream.Position = FrameHeader.Size;
        bitmap.Save(stream, Jpeg, parameters);
        var data = stream.ToArray();
        new FrameHeader(r.X, r.Y, _size.Width, _size.Height).Write(data);
        return data;
    }

    public void Dispose()
    {
        if (_dib != IntPtr.Zero) DeleteObject(_dib);
        _dib = IntPtr.Zero;
        _size = Size.Empty;
    }
}
