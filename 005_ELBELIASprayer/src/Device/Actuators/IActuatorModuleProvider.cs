namespace ELBELIA.Sprayer.Device.Actuators;

using System.Collections.Generic;

public interface ISprayerActuatorModuleProvider
{
    /// <summary>
    /// Returns one module per address 64 to 66, sorted by address and starting disabled.
    /// </summary>
    public IReadOnlyList<ISprayerActuatorModule> CreateActuatorModules();
}
