/*
 * Lists the physical or network links a device can use.
 */
namespace Talvotia.Core.Devices.Models;

public enum DeviceConnectionType
{
    Unknown,
    Bluetooth,
    Wired,
    Usb,
    Hdmi,
    DisplayPort,
    BuiltIn,
    Network
}
