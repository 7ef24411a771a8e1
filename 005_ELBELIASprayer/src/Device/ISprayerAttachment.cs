using ELBELIA.Devices;

namespace ELBELIA.Sprayer.Device;

/// <summary>
/// The sensor attachment of the sprayer: while it is attached, the actuator modules' digital inputs read the
/// pressure and flow sensors.
/// </summary>
public interface ISprayerAttachment : IPlotCollectorAttachment
{
}
