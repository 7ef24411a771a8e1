// Stands in for the host's VCG actuator-module framework (ELBELIA.Devices.VCG: ActuatorModule, ActuatorModuleProvider,
// ActuatorModuleHost<T>): an actuator module at CAN node 64 + n - 1 with its commands (heartbeat watch, SDO client,
// identification, state info, digital-input control and readings) and its settings in the module's object dictionary
// (board revisions, halt on limit-switch timeout). A module starts its node when it sees it pre-operational and is
// enabled once the node is operational and has told its firmware version; it is disabled when its heartbeat stops.
// The host makes the modules, finds which answer on the bus, checks their numbering and firmware, and stores,
// queries and switches their settings and digital-input mode for the firmware device.
using System.Collections.Immutable;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.DeviceProperties;
using ELBELIA.Devices.Actuators;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG
{
    /// <summary>An actuator module of a firmware device.</summary>
    public class ActuatorModule : DeviceModule, IActuatorModule, IFirmwareVersionSource
    {
        /// <summary>A module whose heartbeat is missing this long is taken as gone.</summary>
        public static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(2);

        private static readonly TimeSpan IdentifyTimeout = TimeSpan.FromSeconds(2);
        private readonly string _moduleName;
        private readonly SemaphoreSlim _stateGate = new(1, 1);

        public ActuatorModule(IVCGFirmwareDevice firmwareDevice, string moduleName, byte address, ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            Device = firmwareDevice;
            _moduleName = moduleName;
            Address = address;
            ModuleNumber = address - WellKnownAddress.FirstActuatorModule + 1;

            Sdo = new SdoClientCommand(this, address);
            Identify = new IdentifyCommand(this, address);
            Heartbeat = new HeartbeatCommand(this, address, HeartbeatTimeout);
            StateInfo = new ActuatorModuleStateInfoTpdoCommand(this, address);
            DigitalInputControl = new DigitalInputControlRpdoCommand(this, address, StateInfo);
            DigitalInputData = new DigitalInputDataTpdoCommand(this, address);
            Heartbeat.HeartbeatReceived += WhenHeartbeatReceived;
            Heartbeat.HeartbeatLost += WhenHeartbeatLost;

            ModuleInfo = new ActuatorModuleInfo(
                new VCGDeviceSetting<byte>("PCBRevision", "PCB Revision", null, VCGPropertyGroups.SystemSettings, Sdo, 0x1018, 1),
                new VCGDeviceSetting<byte>("BOMRevision", "BOM Revision", null, VCGPropertyGroups.SystemSettings, Sdo, 0x1018, 2));
            SystemSettings = new ActuatorModuleSystemSettings(RegisterSetting(
                new VCGDeviceSetting<bool>("HaltOnLimitSwitchTimeout", "Halt On Limit Switch Timeout",
                    "Stop all actuators when one does not reach its limit switch in time.", VCGPropertyGroups.SystemSettings, Sdo,
                    0x5100, 0, formatter: new YesNoBooleanFormatter()),
                VCGPropertyGroups.SystemSettings));
        }

        public IVCGFirmwareDevice Device { get; }

        public IVCGCommandRegistry CommandRegistry => Device.CommandRegistry;

        public override string? ModuleName => _moduleName;

        public override string DisplayName => _moduleName;

        public int ModuleNumber { get; }

        public byte Address { get; }

        /// <summary>A node that reports its boot-up state is in its boot loader.</summary>
        public bool IsInBootLoader => Heartbeat.IsAlive && Heartbeat.NodeState == NodeState.BootUp;

        public ActuatorModuleInfo ModuleInfo { get; }

        public ActuatorModuleSystemSettings SystemSettings { get; }

        public SdoClientCommand Sdo { get; }

        public IdentifyCommand Identify { get; }

        public HeartbeatCommand Heartbeat { get; }

        public ActuatorModuleStateInfoTpdoCommand StateInfo { get; }

        public DigitalInputControlRpdoCommand DigitalInputControl { get; }

        public DigitalInputDataTpdoCommand DigitalInputData { get; }

        public event EventHandler<AsyncEventArgs>? Disabled;

        private IEnumerable<IVCGCommand> BaseCommands => new IVCGCommand[] { Sdo, Identify, Heartbeat };

        private IEnumerable<IVCGCommand> DigitalInputCommands => new IVCGCommand[] { StateInfo, DigitalInputControl, DigitalInputData };

        /// <summary>The processor the module's commands run on (null while the device is disabled).</summary>
        private IVCGCommandProcessor? Processor => Sdo.ActiveProcessor;

        /// <summary>Puts the module's commands in the device's registry, and runs them at once if the device runs.</summary>
        public void RegisterCommands(IVCGCommandProcessor? processor)
        {
            foreach (var command in BaseCommands.Concat(DigitalInputCommands))
            {
                CommandRegistry.RegisterCommand(command);
                if (processor is { IsEnabled: true })
                {
                    processor.ActivateCommand(command);
                }
            }
        }

        public void UnregisterCommands()
        {
            var processor = Processor;
            foreach (var command in BaseCommands.Concat(DigitalInputCommands))
            {
                CommandRegistry.UnregisterCommand(command);
                processor?.DeactivateCommand(command);
            }
        }

        /// <summary>Makes sure the digital-input commands run and lists the input readings among the module's diagnostics.</summary>
        protected void ReRegisterDigitalInputCommands()
        {
            var processor = Processor;
            foreach (var command in DigitalInputCommands)
            {
                CommandRegistry.RegisterCommand(command);
                if (processor is { IsEnabled: true } && !processor.IsActive(command))
                {
                    processor.ActivateCommand(command);
                }
            }

            foreach (var reading in DigitalInputData.DigitalInputReadingProperties)
            {
                RegisterProperty(reading).AsDiagnostic(VCGPropertyGroups.DigitalInputsGrouping);
            }
        }

        public async Task<FirmwareVersion?> ReadFirmwareVersion(int timeoutMilliseconds)
        {
            if (ModuleInfo.FirmwareVersion == null)
            {
                var reply = await Identify.Query(TimeSpan.FromMilliseconds(timeoutMilliseconds)).ConfigureAwait(false);
                ModuleInfo.FirmwareVersion = new FirmwareVersion(new Version(reply.Major, reply.Minor, 0));
            }

            return ModuleInfo.FirmwareVersion;
        }

        /// <summary>Takes the module down (the device is being disabled): it is enabled again by its next heartbeat.</summary>
        public async Task Shutdown()
        {
            Heartbeat.Reset();
            await DisableAsync(false).ConfigureAwait(false);
        }

        /// <summary>The module answers: it is identified and enabled.</summary>
        protected virtual async Task EnableModule()
        {
            ModuleInfo.FirmwareVersion = null;
            await ReadFirmwareVersion((int)IdentifyTimeout.TotalMilliseconds).ConfigureAwait(false);
            IsEnabled = true;
        }

        protected virtual Task DisableModule()
        {
            IsEnabled = false;
            return Task.CompletedTask;
        }

        private async void WhenHeartbeatReceived(object? sender, NodeState state)
        {
            try
            {
                if (state == NodeState.PreOperational && Processor is { } processor)
                {
                    // Start the node (NMT start: command 1, node id).
                    await processor.Send(new CanData(0, WellKnownAddress.Host, Address, new byte[] { 0x01, Address }, PacketType.Nmt))
                        .ConfigureAwait(false);
                }
                else if (state == NodeState.Operational && !IsEnabled)
                {
                    await EnableAsync().ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("{Module} could not be enabled: {Error}", _moduleName, e.Message);
            }
        }

        private async void WhenHeartbeatLost(object? sender, EventArgs e)
        {
            try
            {
                Logger.LogWarning("{Module} stopped answering", _moduleName);
                await DisableAsync(true).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                Logger.LogError(error, "{Module} could not be disabled", _moduleName);
            }
        }

        private async Task EnableAsync()
        {
            await _stateGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!IsEnabled)
                {
                    await EnableModule().ConfigureAwait(false);
                    Logger.LogInformation("{Module} enabled (firmware {Version})", _moduleName, ModuleInfo.FirmwareVersion);
                }
            }
            finally
            {
                _stateGate.Release();
            }
        }

        private async Task DisableAsync(bool raiseDisabled)
        {
            await _stateGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                await DisableModule().ConfigureAwait(false);
            }
            finally
            {
                _stateGate.Release();
            }

            if (raiseDisabled)
            {
                await Disabled.InvokeAsync(this, new AsyncEventArgs()).ConfigureAwait(false);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Heartbeat.HeartbeatReceived -= WhenHeartbeatReceived;
                Heartbeat.HeartbeatLost -= WhenHeartbeatLost;
                DigitalInputData.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>Makes plain actuator modules at nodes 64 to 66.</summary>
    public class ActuatorModuleProvider : IActuatorModuleProvider<IActuatorModule>
    {
        public const int MaxModuleCount = 3;
        private readonly IVCGFirmwareDevice _firmwareDevice;
        private readonly ILoggerFactory _loggerFactory;

        public ActuatorModuleProvider(IVCGFirmwareDevice firmwareDevice, ILoggerFactory loggerFactory)
        {
            _firmwareDevice = firmwareDevice;
            _loggerFactory = loggerFactory;
        }

        public IReadOnlyList<IActuatorModule> CreateActuatorModules() =>
            Enumerable.Range(1, MaxModuleCount)
                .Select(n => (IActuatorModule)new ActuatorModule(_firmwareDevice, $"Actuator Module {n}",
                    (byte)(WellKnownAddress.FirstActuatorModule + n - 1), _loggerFactory))
                .ToList();
    }

    /// <summary>Finds the actuator modules of a firmware device on its bus and keeps their settings.</summary>
    public class ActuatorModuleHost<T> : IActuatorModuleHost<T> where T : IActuatorModule
    {
        private static readonly TimeSpan TransferTimeout = TimeSpan.FromSeconds(2);
        private readonly ICanPortHost _canPortHost;
        private readonly ILogger _logger;
        private readonly IFirmwareInstaller _firmwareInstaller;
        private readonly IActuatorModuleProvider<T> _provider;
        private readonly int _maxModuleCount;
        private IReadOnlyList<T>? _modules;
        private int _expectedModuleCount = 1;
        private bool _haltOnLimitSwitchTimeout;
        private bool _showHaltSetting = true;
        private bool _notifiedMismatchedModuleCount;

        public ActuatorModuleHost(ICanPortHost canPortHost, ILogger<ActuatorModuleHost<T>> logger, IFirmwareInstaller firmwareInstaller,
            IActuatorModuleProvider<T> provider, int maxModuleCount = ActuatorModuleProvider.MaxModuleCount)
        {
            _canPortHost = canPortHost;
            _logger = logger;
            _firmwareInstaller = firmwareInstaller;
            _provider = provider;
            _maxModuleCount = maxModuleCount;
        }

        public IReadOnlyList<T> Modules => _modules ??= CreateModules();

        public IReadOnlyList<T> ConnectedModules { get; private set; } = Array.Empty<T>();

        public int ExpectedModuleCount
        {
            get => _expectedModuleCount;
            set => _expectedModuleCount = value >= 1 && value <= _maxModuleCount
                ? value
                : throw new ArgumentOutOfRangeException(nameof(value), value, $"1 to {_maxModuleCount} modules can be connected.");
        }

        public int DetectedModulesCount => CommunicatingModuleAddresses.Count;

        public bool ExpectedModulesCommunicated => !_notifiedMismatchedModuleCount && DetectedModulesCount == ExpectedModuleCount;

        public VCG.DigitalInputMode DigitalInputMode =>
            ConnectedModules.FirstOrDefault() is { } module ? module.StateInfo.DigitalInputMode : default;

        /// <summary>The module nodes heard on the bus.</summary>
        private IReadOnlyList<byte> CommunicatingModuleAddresses =>
            _canPortHost.CanPort?.CommunicatingAddresses
                .Where(a => a >= WellKnownAddress.FirstActuatorModule && a < WellKnownAddress.FirstActuatorModule + _maxModuleCount)
                .OrderBy(a => a)
                .ToList() ?? (IReadOnlyList<byte>)Array.Empty<byte>();

        /// <summary>
        /// Whether the modules stop all their actuators when one misses its limit switch (written with the immutable
        /// settings); without <paramref name="showSetting" /> the setting is not listed.
        /// </summary>
        public void ConfigureHaltOnLimitSwitchTimeout(bool haltOnLimitSwitchTimeout, bool showSetting = true)
        {
            _haltOnLimitSwitchTimeout = haltOnLimitSwitchTimeout;
            _showHaltSetting = showSetting;
            if (_modules != null && !showSetting)
            {
                foreach (var module in _modules)
                {
                    module.UnregisterSetting(module.SystemSettings.HaltOnLimitSwitchTimeout);
                }
            }
        }

        public async Task ValidateModules()
        {
            _notifiedMismatchedModuleCount = false;
            if (Modules.Any(m => m.IsInBootLoader))
            {
                _logger.LogWarning("An actuator module is in its boot loader; waiting for the others to report");
                await Task.Delay(500).ConfigureAwait(false);
            }

            await CompareCommunicatingModulesToExpected().ConfigureAwait(false);
            await SetConnectedModules().ConfigureAwait(false);
            await ValidateModuleFirmware().ConfigureAwait(false);
        }

        public async Task DisableModules()
        {
            if (_modules == null)
            {
                return;
            }

            foreach (var module in _modules.OfType<ActuatorModule>())
            {
                await module.Shutdown().ConfigureAwait(false);
            }

            ConnectedModules = Array.Empty<T>();
        }

        public async Task<bool> StoreImmutableModuleSettings()
        {
            _logger.LogInformation("Storing the connected actuator modules' immutable settings");
            var stored = true;
            foreach (var module in ConnectedModules)
            {
                var halt = module.SystemSettings.HaltOnLimitSwitchTimeout;
                halt.SetValue(_haltOnLimitSwitchTimeout);
                stored &= await Try(halt.StorePropertyValue, module).ConfigureAwait(false);
            }

            return stored;
        }

        public async Task<bool> StoreMutableModuleSettings()
        {
            var stored = true;
            foreach (var module in ConnectedModules)
            {
                foreach (var setting in MutableSettings(module))
                {
                    stored &= await Try(setting.StorePropertyValue, module).ConfigureAwait(false);
                }
            }

            return stored;
        }

        public async Task<bool> QueryMutableModuleSettings()
        {
            var queried = true;
            foreach (var module in ConnectedModules)
            {
                foreach (var setting in MutableSettings(module))
                {
                    queried &= await Try(setting.QueryPropertyValue, module).ConfigureAwait(false);
                }
            }

            return queried;
        }

        public async Task<bool> SetDigitalInputMode(VCG.DigitalInputMode mode)
        {
            _logger.LogInformation("Setting the connected actuator modules' digital inputs to {Mode}", mode);
            var set = true;
            foreach (var module in ConnectedModules)
            {
                var result = module.DigitalInputControl.ConfigureDigitalInputMode(mode);
                set &= await AsyncSpinWait.SpinUntil(() => result.IsComplete, TransferTimeout).ConfigureAwait(false) &&
                       result.CompletedSuccessfully;
            }

            if (!set)
            {
                _logger.LogError("Failed to set the digital input mode of all connected actuator modules");
            }

            return set;
        }

        public async ValueTask DisposeAsync()
        {
            if (_modules == null)
            {
                return;
            }

            foreach (var module in _modules)
            {
                (module as ActuatorModule)?.UnregisterCommands();
                await module.DisposeAsync().ConfigureAwait(false);
            }

            _modules = null;
            ConnectedModules = Array.Empty<T>();
        }

        private IReadOnlyList<T> CreateModules()
        {
            var modules = _provider.CreateActuatorModules();
            var processor = (_canPortHost as ICommandProcessorHost)?.CommandProcessor;
            foreach (var module in modules)
            {
                (module as ActuatorModule)?.RegisterCommands(processor);
                if (!_showHaltSetting)
                {
                    module.UnregisterSetting(module.SystemSettings.HaltOnLimitSwitchTimeout);
                }
            }

            return modules;
        }

        private IEnumerable<IDevicePropertySetting> MutableSettings(T module) =>
            module is ComponentContainer container
                ? container.RegisteredProperties.OfType<IDevicePropertySetting>()
                    .Where(s => !ReferenceEquals(s, module.SystemSettings.HaltOnLimitSwitchTimeout))
                : Enumerable.Empty<IDevicePropertySetting>();

        private async Task<bool> Try(Func<Task> transfer, T module)
        {
            try
            {
                await transfer().ConfigureAwait(false);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError("{Module}: {Error}", module.DisplayName, e.Message);
                return false;
            }
        }

        private bool ExpectedModulesAreCommunicating() =>
            Modules.Where(m => m.ModuleNumber <= ExpectedModuleCount).All(m => CommunicatingModuleAddresses.Contains(m.Address));

        private async Task CompareCommunicatingModulesToExpected()
        {
            if (!ExpectedModulesAreCommunicating())
            {
                _logger.LogInformation("Waiting for the actuator modules to connect");
                await AsyncSpinWait.SpinUntil(ExpectedModulesAreCommunicating, TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                if (CommunicatingModuleAddresses.Count == 0)
                {
                    throw new DeviceEnableException("Failed to detect any actuator modules.");
                }
            }

            var addresses = CommunicatingModuleAddresses;
            if (addresses.Count != ExpectedModuleCount)
            {
                _logger.LogError("Detected {Count} actuator module(s) when expecting {Expected}", addresses.Count, ExpectedModuleCount);
                _notifiedMismatchedModuleCount = true;
            }

            var previous = WellKnownAddress.FirstActuatorModule - 1;
            foreach (var address in addresses)
            {
                if (address - previous != 1)
                {
                    var missing = previous - WellKnownAddress.FirstActuatorModule + 2;
                    throw new DeviceEnableException(
                        "Actuator module IDs must be in incrementing order. A module may be missing or node IDs are not configured " +
                        $"correctly. Actuator Module {missing} is missing.");
                }

                previous = address;
            }
        }

        private async Task SetConnectedModules()
        {
            var timeout = _notifiedMismatchedModuleCount ? TimeSpan.FromMilliseconds(800) : TimeSpan.FromSeconds(5);
            var expected = Modules.Where(m => m.ModuleNumber <= ExpectedModuleCount).ToList();
            if (!await AsyncSpinWait.SpinUntil(() => expected.All(m => m.IsEnabled), timeout).ConfigureAwait(false))
            {
                var missing = expected.First(m => !m.IsEnabled);
                _logger.LogError("Failed to connect to all expected actuator modules; missing {Module}", missing.DisplayName);
                if (!_notifiedMismatchedModuleCount)
                {
                    throw new DeviceEnableException($"Failed to connect to {missing.DisplayName}.");
                }
            }

            ConnectedModules = Modules.Where(m => m.IsEnabled && m.ModuleNumber <= ExpectedModuleCount).ToList();
        }

        private async Task ValidateModuleFirmware()
        {
            foreach (var module in ConnectedModules.OfType<IFirmwareVersionSource>())
            {
                if (await module.ReadFirmwareVersion((int)TransferTimeout.TotalMilliseconds).ConfigureAwait(false) is { } version)
                {
                    _firmwareInstaller.ValidateFirmwareVersionRequirement(version);
                }
            }
        }
    }
}
