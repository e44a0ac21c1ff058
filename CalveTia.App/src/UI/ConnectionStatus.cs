namespace CalveTia.App.UI;

/// <summary>The default, Registering, holds until registration has finished and the channel starts.</summary>
public enum ConnectionStatus
{
    Registering,
    Connecting,
    Connected,
    Offline
}
