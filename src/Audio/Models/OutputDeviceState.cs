/*
 * Lists connection and playback stages of an output device, including reconnection.
 */
namespace Talvotia.Core.Audio.Models;

public enum OutputDeviceState
{
    Disconnected,
    Connecting,
    Connected,
    Playing,
    Paused,
    Error,
    Reconnecting
}
