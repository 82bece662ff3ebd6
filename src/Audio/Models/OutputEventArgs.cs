namespace Talvotia.Core.Audio.Models;

public sealed class OutputStateChangedEventArgs : EventArgs
{
    public string EndpointId { get; init; } = string.Empty;
    public OutputDeviceState CurrentState { get; init; }
}

/// <summary>
/// Raised when an output fails to open or stops playing because of an error.
/// </summary>
public sealed class OutputErrorEventArgs : EventArgs
{
    public string EndpointId { get; init; } = string.Empty;
    public Exception? Exception { get; init; }
}
