/*
 * Marks a device that exposes an NtripController.
 */
using GARRINIX.Ntrip;

#nullable enable
namespace GARRINIX.Devices
{
    public interface INtripDevice
    {
        NtripController NtripController { get; }
    }
}
