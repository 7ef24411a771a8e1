/*
 * Declares two contracts. A host owns actuator modules and exposes all modules, the connected
 * ones, an expected count and the digital input mode, along with operations to disable, validate
 * and store module settings. A provider builds the module list.
 */
namespace ELBELIA.Sprayer.Device.Actuators
{
    using System;
    using System.Collections.Generic;

    public interface IActuatorModuleHost : IDisposable
    {
        #region Properties
        IReadOnlyList<ISprayerActuatorModule> ConnectedModules { get; }
        int ExpectedModuleCount { get; set; }
        IReadOnlyList<ISprayerActuatorModule> Modules { get; }
        DigitalInputMode DigitalInputMode { get; }
        #endregion

        #region Methods
        void DisableModules();
        bool SetDigitalInputCounterMode(DigitalInputMode digitalInputMode);
        bool StoreImmutableModuleSettings();
        void ValidateModules();
        #endregion
    }

    public interface IActuatorModuleProvider
    {
        #region Methods
        IReadOnlyList<ISprayerActuatorModule> CreateActuatorModules();
        #endregion
    }
}
