// Stands in for the host's VCG device framework contracts (ELBELIA.Devices.VCG, .Commands, .Firmware,
// .Emulator and ELBELIA.Devices.Actuators): the firmware device, its CAN actuator modules and their actuators,
// the module host, the command registry and processor, the firmware installer and the emulator provider.
// Members are those the plugins call.
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.DeviceProperties;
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
    /// <summary>Something that sends and receives VCG commands on the CAN bus (a firmware device or one of its modules).</summary>
    public interface IVCGCommunication
    {
        /// <summary>The commands the device's processor runs once the device is enabled.</summary>
        IVCGCommandRegistry CommandRegistry { get; }
    }

    /// <summary>A VCG component whose values are read and written by property name.</summary>
    public interface IVCGModule : IVCGCommunication
    {
        T GetValue<T>(string propertyName);
        void SetValue<T>(T value, string propertyName);
        void TrySetValue<T>(T value, bool coerce, string propertyName);
    }

    /// <summary>A device made of VCG CAN modules.</summary>
    public interface IVCGFirmwareDevice : IDevice, IVCGModule
    {
        bool IsEnabling { get; }
        bool IsDeveloperModeActive { get; set; }
        bool SkipSettingsRefresh { get; set; }

        IList<IDeviceModule> GetHardwareModules();
        ValueTask NotifySettingsChanged();
        void NotifyWarningOccurred(WarningEventArgs args);
        void NotifyErrorOccurred(ErrorEventArgs args);
    }

    /// <summary>One actuator module on the bus (CAN node 64 and up).</summary>
    public interface IActuatorModule : IVCGModule, IDeviceModule
    {
        int ModuleNumber { get; }
        byte Address { get; }
        string DisplayName { get; }
        bool IsEnabled { get; }
        bool IsInBootLoader { get; }
        ActuatorModuleInfo ModuleInfo { get; }
        ActuatorModuleSystemSettings SystemSettings { get; }
        HeartbeatCommand Heartbeat { get; }
        ActuatorModuleStateInfoTpdoCommand StateInfo { get; }
        DigitalInputControlRpdoCommand DigitalInputControl { get; }
        DigitalInputDataTpdoCommand DigitalInputData { get; }

        /// <summary>Raised when the module stops answering (its heartbeat is lost) or is disabled.</summary>
        event EventHandler<AsyncEventArgs>? Disabled;
    }

    /// <summary>What a module reports about its hardware (read from its object dictionary).</summary>
    public class ActuatorModuleInfo
    {
        public ActuatorModuleInfo(VCGDeviceSetting<byte> pcbRevision, VCGDeviceSetting<byte> bomRevision)
        {
            PCBRevision = pcbRevision;
            BOMRevision = bomRevision;
        }

        public VCGDeviceSetting<byte> PCBRevision { get; }
        public VCGDeviceSetting<byte> BOMRevision { get; }

        /// <summary>The version the module gave when it was identified; null until then.</summary>
        public FirmwareVersion? FirmwareVersion { get; set; }
    }

    /// <summary>A module's system settings.</summary>
    public class ActuatorModuleSystemSettings
    {
        public ActuatorModuleSystemSettings(VCGDeviceSetting<bool> haltOnLimitSwitchTimeout) =>
            HaltOnLimitSwitchTimeout = haltOnLimitSwitchTimeout;

        public VCGDeviceSetting<bool> HaltOnLimitSwitchTimeout { get; }
    }

    /// <summary>Makes the actuator modules a host looks for.</summary>
    public interface IActuatorModuleProvider<out T> where T : IActuatorModule
    {
        IReadOnlyList<T> CreateActuatorModules();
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

        void ConfigureHaltOnLimitSwitchTimeout(bool haltOnLimitSwitchTimeout, bool showSetting = true);
        Task ValidateModules();
        Task DisableModules();
        Task<bool> StoreImmutableModuleSettings();
        Task<bool> StoreMutableModuleSettings();
        Task<bool> QueryMutableModuleSettings();
        Task<bool> SetDigitalInputMode(VCG.DigitalInputMode mode);
    }
}

namespace ELBELIA.Devices.VCG.Commands
{
    /// <summary>An actuator output of a VCG module, as its commands see it.</summary>
    public interface IVCGActuator : IGateActuator, IVCGCommandHandler
    {
        int ModuleNumber { get; }
        int AbsoluteActuatorNumber { get; }
        int RelativeModuleActuatorNumber { get; }
        VCGActuatorState State { get; }
        bool IsConnected { get; }

        event EventHandler<AsyncEventArgs>? IsConnectedChanged;

        /// <summary>With false the actuator is marked not connected; with null it is connected if its module answers.</summary>
        Task InvalidateConnected(bool? isConnected = null);
    }

    /// <summary>The settings of an actuator output that live on its module.</summary>
    public interface IActuatorProperties
    {
        VCGDeviceSetting<ActuatorType> ActuatorTypeProperty { get; }
        VCGDeviceSetting<int> OpenTransitionTimeProperty { get; }
        VCGDeviceSetting<int> CloseTransitionTimeProperty { get; }
        VCGDeviceSetting<bool> LimitSwitchOnOpenProperty { get; }
        VCGDeviceSetting<bool> LimitSwitchOnCloseProperty { get; }
    }

    /// <summary>An actuator with its settings (names shown for open/close and its transition times).</summary>
    public interface IVCGActuatorCommands : IVCGActuator, IActuatorProperties
    {
        DeviceSetting<string> CustomNameProperty { get; }
        DeviceSetting<string> CustomOpenNameProperty { get; }
        DeviceSetting<string> CustomCloseNameProperty { get; }
        DeviceSetting<int> OpenStateTimeProperty { get; }
        DevicePropertyGrouping? PropertyGroup { get; }
        string PropertyNameSuffix { get; }
        int OpenStateTime { get; }

        /// <summary>Whether the output is driven one way only (a spring returns the valve).</summary>
        bool IsUnipolar { get; set; }

        Task Initialize();
        string GetAuxDisplayName();
    }

    /// <summary>A command kept in a device's registry.</summary>
    public interface IVCGCommand
    {
        int CommandKey { get; }
        byte ReceiverNodeId { get; }

        /// <summary>Drops whatever is pending.</summary>
        void Reset();
    }

    /// <summary>A command the processor runs: it is given the frames received and a tick to send on.</summary>
    public interface IVCGCommandHandler : IVCGCommand
    {
        /// <summary>Handlers are given every frame received until one marks it handled.</summary>
        bool IsHandler { get; }

        void ProcessReply(CanDataReceivedEventArgs args);

        /// <summary>The processor that runs the command (null when it is deactivated).</summary>
        void AttachProcessor(IVCGCommandProcessor? processor);

        /// <summary>Called by the processor every few milliseconds: cyclic sends and timeouts.</summary>
        void OnTick(DateTime now);
    }

    public interface IVCGCommandRegistry : IEnumerable<IVCGCommand>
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
        bool IsActive(IVCGCommand command);
        ValueTask Send(CanData data);
        Task Enable();
        Task Disable();
    }

    /// <summary>A CAN port: frames in and out. It is open from its creation; one that is IAsyncDisposable closes when disposed.</summary>
    public interface ICanPort
    {
        IReadOnlyCollection<byte> CommunicatingAddresses { get; }

        event EventHandler<CanDataReceivedEventArgs>? CanDataReceived;
        event EventHandler<CanErrorReceivedEventArgs>? CanErrorReceived;

        ValueTask Send(CanData data);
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

        /// <summary>Throws <see cref="FirmwareUpdateRequiredException" /> when the version does not meet the requirement.</summary>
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
