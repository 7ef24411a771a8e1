using System.Collections.Generic;
using ELBELIA.Devices.VCG;

namespace ELBELIA.Sprayer.Device
{
    /// <summary>
    /// Owns the actuator modules and releases them on Dispose; ConnectedModules and Modules are
    /// separate lists of the same module type.
    /// </summary>
    public interface IActuatorModuleHost : System.IDisposable
    {
        IReadOnlyList<IActuatorModule> ConnectedModules { get; }

        /// <summary>
        /// Count of modules the machine should have, settable after construction.
        /// </summary>
        int ExpectedModuleCount { get; set; }

        /// <summary>
        /// Gets all modules currently owned by the host.
        /// </summary>
        IReadOnlyList<IActuatorModule> Modules { get; }

        void DisableModules();
        bool StoreImmutableSystemSettings();
        void ValidateModules();
    }
}
