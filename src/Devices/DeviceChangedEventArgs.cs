using System;
using Talvotia.Core.Devices.Models;

namespace Talvotia.Core.Devices;

/// <summary>
/// Event arguments for device changed events.
/// </summary>
public sealed class DeviceChangedEventArgs : EventArgs
{
    /// <summary>The device that was added or changed.</summary>
    public AudioDevice Device { get; init; } = null!;

    /// <summary>True if device connected or was added, false if disconnected/removed.</summary>
    public bool IsConnected { get; init; }
}
