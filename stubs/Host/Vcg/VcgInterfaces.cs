// Stands in for the host's VCG device framework contracts (ELBELIA.Devices.VCG, .Commands, .Firmware,
// .Emulator and ELBELIA.Devices.Actuators): the firmware device, its CAN actuator modules and their actuators,
// the module host, the command registry and processor, the firmware installer and the emulator provider.
// Members are those the plugins call.
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG.Commands;
using SELVEREN.Common;

namespace ELBELIA.Devices.Actuators
{
    public class ActuatorStateChangedEventArgs : EventArgs
    {
        public ActuatorStateChangedEventArgs(VCGActuatorState oldState, VCGActuatorState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public VCGActuatorState OldState { get; }
        public VCGActuatorState NewState { get; }
    }

    /// <summary>An output that opens and closes a gate or valve.</summary>
    public interface IGateActuator : IDisposable
    {
        string Name { get; }
        string DisplayName { get; }
        ActuatorType ActuatorType { get; }
        bool IsOpen { get; }
        bool IsClosed { get; }
        bool OpenPending { get; }
        bool ClosePending { get; }
        bool CyclePending { get; }
        bool IsPending { get; }
        bool HasPending { get; }
        string OpenVerb { get; }
        string CloseVerb { get; }
        int OpenTransitionTime { get; }
        int CloseTransitionTime { get; }

        event EventHandler<ActuatorStateChangedEventArgs>? StateChanged;

        Task Open();
        Task Close();
        void ResetPending();
    }
}

namespace ELBELIA.Devices.VCG
{
    /// <summary>Something that sends and receives VCG commands on the CAN bus (a firmware device).</summary>
    public interface IVCGCommunication
    {
        IVCGCommandRegistry CommandRegistry { get; }
    }

    /// <summary>A device made of VCG CAN modules.</summary>
    public interface IVCGFirmwareDevice : IDevice, IVCGCommunication
    {
        bool IsEnabling { get; }
        bool IsDeveloperModeActive { get; }
        bool SkipSettingsRefresh { get; set; }

        IList<IDeviceModule> GetHardwareModules();
        ValueTask NotifySettingsChanged();
        void NotifyWarningOccurred(WarningEventArgs args);
        void NotifyErrorOccurred(ErrorEventArgs args);
    }

    /// <summary>One VCG module on the bus.</summary>
    public interface IVCGModule : IDeviceModule
    {
        int ModuleNumber { get; }
        byte Address { get; }
        IVCGFirmwareDevice Device { get; }
    }

    public interface IActuatorModule : IVCGModule
    {
        bool IsInBootLoader { get; }
        ActuatorModuleInfo ModuleInfo { get; }
        ActuatorModuleSystemSettings SystemSettings { get; }

        event EventHandler<AsyncEventArgs>? Disabled;
    }

    /// <summary>What a module reports about its hardware.</summary>
    public class ActuatorModuleInfo
    {
        public byte PCBRevision { get; set; }
        public byte BOMRevision { get; set; }
        public FirmwareVersion? FirmwareVersion { get; set; }
    }

    /// <summary>A module's system settings.</summary>
    public class ActuatorModuleSystemSettings
    {
        public bool HaltOnLimitSwitchTimeout { get; set; }
    }

    /// <summary>Finds the actuator modules on the bus and keeps their settings.</summary>
    public interface IActuatorModuleHost<T> : IAsyncDisposable where T : IActuatorModule
    {
        IReadOnlyList<T> Modules { get; }
        IReadOnlyList<T> ConnectedModules { get; }
        int ExpectedModuleCount { get; set; }
        int DetectedModulesCount { get; }
        bool ExpectedModulesCommunicated { get; }
        VCG.DigitalInputMode DigitalInputMode { get; }

        void ConfigureHaltOnLimitSwitchTimeout(bool haltOnLimitSwitchTimeout);
        Task ValidateModules();
        Task DisableModules();
        Task<bool> StoreImmutableModuleSettings();
        Task<bool> StoreMutableModuleSettings();
        Task<bool> QueryMutableModuleSettings();
        Task SetDigitalInputMode(VCG.DigitalInputMode mode);
    }
}

namespace ELBELIA.Devices.VCG.Commands
{
    /// <summary>An actuator output of a VCG module, as its commands see it.</summary>
    public interface IVCGActuator : IGateActuator
    {
        int ModuleNumber { get; }
        int AbsoluteActuatorNumber { get; }
        int RelativeModuleActuatorNumber { get; }
        VCGActuatorState State { get; }
        bool IsConnected { get; }

        event EventHandler<AsyncEventArgs>? IsConnectedChanged;

        Task InvalidateConnected();
    }

    /// <summary>An actuator with its settings (names shown for open/close and its transition times).</summary>
    public interface IVCGActuatorCommands : IVCGActuator
    {
        DeviceSetting<string> CustomOpenNameProperty { get; }
        DeviceSetting<string> CustomCloseNameProperty { get; }
        DeviceSetting<ActuatorType> ActuatorTypeProperty { get; }
        DeviceSetting<int> OpenTransitionTimeProperty { get; }
        DeviceSetting<int> CloseTransitionTimeProperty { get; }
        DeviceSetting<int> OpenStateTimeProperty { get; }

        string GetAuxDisplayName();
    }

    /// <summary>A command the processor sends and whose replies it routes.</summary>
    public interface IVCGCommand
    {
        int CommandKey { get; }
        byte ReceiverNodeId { get; }
    }

    public interface IVCGCommandRegistry
    {
        void RegisterCommand(IVCGCommand command);
        void UnregisterCommand(IVCGCommand command);
        bool IsRegistered(IVCGCommand command);
    }

    public interface IVCGCommandProcessor
    {
        bool IsEnabled { get; }
        ICanPort CanPort { get; }

        void ActivateCommand(IVCGCommand command);
        void ActivateCommands(IEnumerable<IVCGCommand> commands);
        void DeactivateCommand(IVCGCommand command);
        Task Enable();
    }

    /// <summary>A CAN port: frames in and out.</summary>
    public interface ICanPort
    {
        IReadOnlyCollection<byte> CommunicatingAddresses { get; }

        event EventHandler<CanDataReceivedEventArgs>? CanDataReceived;
        event EventHandler<CanErrorReceivedEventArgs>? CanErrorReceived;

        ValueTask Send(CanData data);
        Task<bool> CheckConnection();
    }

    /// <summary>Gives its owner the CAN port it runs on.</summary>
    public interface ICanPortHost
    {
        ICanPort? CanPort { get; }
    }

    /// <summary>Owns the command processor of a firmware device and the port under it.</summary>
    public interface ICommandProcessorHost : ICanPortHost, IAsyncDisposable
    {
        IVCGCommandProcessor? CommandProcessor { get; }

        Task ActivateAndEnable(IVCGCommandRegistry registry);
        Task Disable();
        Task ProcessCanError(CanErrorReceivedEventArgs args);
        Task<ErrorEventArgs> NotifyCommandFailed(IVCGCommand command);
    }
}

namespace ELBELIA.Devices.Firmware
{
    public sealed record FirmwareVersion(Version Version)
    {
        public override string ToString() => Version.ToString(3);
    }

    /// <summary>The firmware version a device needs.</summary>
    public sealed class FirmwareVersionRequirement
    {
        private FirmwareVersionRequirement(FirmwareVersion requiredVersion, bool exact)
        {
            RequiredVersion = requiredVersion;
            IsExact = exact;
        }

        public FirmwareVersion RequiredVersion { get; }
        public bool IsExact { get; }

        public static FirmwareVersionRequirement ForMinimumVersion(FirmwareVersion version, bool exact) => new(version, exact);

        public bool IsMetBy(FirmwareVersion version) =>
            IsExact ? version.Version == RequiredVersion.Version : version.Version >= RequiredVersion.Version;
    }

    public class FirmwareUpdateRequiredException : Exception
    {
        public FirmwareUpdateRequiredException(string message) : base(message)
        {
        }
    }

    public interface IFirmwareInstaller
    {
        void AddSearchPath(string path);
        void ValidateFirmwareVersionRequirement(FirmwareVersion version);
    }
}

namespace ELBELIA.Devices.VCG.Emulator
{
    /// <summary>Makes the emulator a device runs on when its emulator setting is on.</summary>
    public interface IEmulatorProvider<out T>
    {
        T Create();
    }
}
