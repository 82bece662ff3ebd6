/*
 * Lists the kinds of hardware a device can be.
 */
namespace Talvotia.Core.Devices.Models;

public enum DeviceFormFactor
{
    Unknown,
    Headphones,
    Headset,
    Speakers,
    Microphone,
    LineLevel,
    DigitalDisplay,
    CarAudio,
    HandsFree
}
