/*
 * Lists the stages a device passes through in this application, from discovery to playback.
 */
namespace Talvotia.Core.Devices.Models;

public enum TalvotiaDeviceState
{
    Disconnected,
    Available,
    Selected,
    Connecting,
    Playing,
    Paused,
    Error,
    Reconnecting
}
