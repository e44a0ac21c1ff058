using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalveTia.Contracts;

public static class Protocol
{
    /// <summary>One keepalive for every WebSocket, so an idle relay or proxy never drops a session.</summary>
    public static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(15);
}

public static class CalveTiaJson
{
    /// <summary>camelCase like the server's REST API; nulls are left out so optional fields cost nothing.</summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

/// <summary>What the agent sends on a session socket: "info" once connected, "desk" when the input desktop changes.</summary>
public sealed class AgentEvent
{
    public required string T { get; init; }
    public string? Machine { get; init; }
    public string? Version { get; init; }
    public bool? Elevated { get; init; }
    public List<MonitorInfo>? Monitors { get; init; }
    public string? DesktopName { get; init; }
}

/// <summary>Left and Top place the monitor on the virtual screen, so the agent can capture and point at it.</summary>
public sealed record MonitorInfo(int Index, int Left, int Top, int Width, int Height, bool Primary);

/// <summary>
/// The fixed 16-byte little-endian header before each binary JPEG frame: where the patch goes (X, Y) and
/// the size of the whole captured image.
/// </summary>
public readonly record struct FrameHeader(int X, int Y, int ImageWidth, int ImageHeight)
{
    public const int Size = 16;

    public static bool TryRead(byte[] data, out FrameHeader header)
    {
        header = default;
        if (data.Length < Size) return false;
        var span = data.AsSpan();
        header = new FrameHeader(
            BinaryPrimitives.ReadInt32LittleEndian(span),
            BinaryPrimitives.ReadInt32LittleEndian(span[4..]),
            BinaryPrimitives.ReadInt32LittleEndian(span[8..]),
            BinaryPrimitives.ReadInt32LittleEndian(span[12..]));
        return true;
    }

    public void Write(Span<byte> destination)
    {
        BinaryPrimitives.WriteInt32LittleEndian(destination, X);
        BinaryPrimitives.WriteInt32LittleEndian(destination[4..], Y);
        BinaryPrimitives.WriteInt32LittleEndian(destination[8..], ImageWidth);
        BinaryPrimitives.WriteInt32LittleEndian(destination[12..], ImageHeight);
    }
}

/// <summary>
/// What the viewer sends: mm/md/mu (X, Y normalised to the image, Button), mw (Dy in notches), kd/ku
/// (KeyboardEvent.code), rel (release all), cfg (Quality, Fps, Monitor; -1 is every monitor), rkf (keyframe).
/// </summary>
public sealed class ViewerEvent
{
    public required string T { get; init; }
    public double? X { get; init; }
    public double? Y { get; init; }
    public int? Button { get; init; }
    public double? Dy { get; init; }
    public string? Code { get; init; }
    public int? Quality { get; init; }
    public int? Fps { get; init; }
    public int? Monitor { get; init; }
}

/// <summary>
/// A message on an agent's control channel. Server to agent: "verify" (Id, Password), "session" (AgentPath,
/// Rotating: opened with the rotating password), "exec" (Id, Exec). Agent to server: "verify-result" (Id,
/// Verified, Rotating), "exec-result" (Id, Result).
/// </summary>
public sealed class ControlMessage
{
    public required string T { get; init; }
    public Guid? Id { get; init; }
    public string? Password { get; init; }
    public bool? Verified { get; init; }
    public bool? Rotating { get; init; }
    public string? AgentPath { get; init; }
    public ExecRequest? Exec { get; init; }
    public ExecResult? Result { get; init; }
}
