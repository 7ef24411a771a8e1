namespace ELBELIA.Sprayer.Device.Actuators;

using System.Collections.Generic;

/// <summary>
/// Contains actuator modules.
/// </summary>
public interface IActuatorModuleHost
{
    /// <summary>
    /// Gets the node IDs of actuator modules that are reached via CAN communication.
    /// </summary>
    IReadOnlyList<byte> CommunicatingModuleAddresses { get; }

    /// <summary>
    /// Gets or sets the expected number of actuator modules.
    /// </summary>
    int ExpectedModuleCount { get; set; }

    /// <summary>
    /// Gets the actuator modules.
    /// </summary>
    IReadOnlyList<ISprayerActuatorModule> Modules { get; }

    /// <summary>
    /// Gets the actuator modules that are connected.
    /// </summary>
    IReadOnlyList<ISprayerActuatorModule>? ConnectedModules { get; }

    /// <summary>
    /// Validates actuator modules and sets the connected modules.
    /// </summary>
    void ValidateModules();

    /// <summary>
    /// Disables all actuator modules.
    /// </summary>
    void DisableModules();
        
    /// <summary>
    /// Needs ConnectedModules to be set by ValidateModules; returns false if any module fails to
    /// store.
    /// </summary>
    bool StoreImmutableModuleSettings();
    
    DigitalInputMode DigitalInputMode { get; }
    
    /// <summary>
    /// Despite the name, sets whichever mode is passed on every connected module.
    /// </summary>
    bool SetDigitalInputCounterMode(DigitalInputMode digitalInputMode);
}
