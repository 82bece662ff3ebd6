/*
 * Values run from 1 to 4, so default(DeviceState), which is 0, matches no member.
 */
namespace Talvotia.Core.Devices.Models;

public enum DeviceState
{
    Active = 1,
    Disabled = 2,
    NotPresent = 3,
    Unplugged = 4
}
