// Stands in for the host's VCG grain gauge device base (ELBELIA.Devices.VCG.VCGDevice) and the pieces it is made
// of: its hardware modules (diagnostic, DSP, DSP tilt), the firmware installer base, and the device enums. A
// VCGDevice talks to its gauge node over its CAN port through VcgDeviceCommands: it enables the node, keeps its SDO
// settings (in a settings file under the configuration root, written on save), enters and leaves harvest, asks for
// cycles (the Plot script per observer, else a data capture), and runs the plot workflow from the node's state
// reports: plot start, cycle start, cycle weight, cycle complete, plot complete, with the plot collector's events
// and attachment hooks, and the weights aggregated per observer.
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using DorneBex.Core;
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.DeviceProperties;
using Microsoft.Extensions.Logging;
using SELVEREN.Common.Units;

namespace ELBELIA.Devices
{
    public class DeviceCommandException : Exception
    {
        public DeviceCommandException(string message) : base(message)
        {
        }

        public DeviceCommandException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public enum TareType
    {
        Weight,
        TestWeight,
        Moisture,
    }

    public enum TestWeightType
    {
        None,
        EveryPlot,
        EveryCycle,
    }
}

namespace ELBELIA.Devices.DeviceProperties
{
    /// <summary>How an alias follows the property it stands for.</summary>
    public enum DevicePropertySyncMode
    {
        /// <summary>The alias is set by its owner only.</summary>
        StayOff,
        /// <summary>The alias takes each value the source receives.</summary>
        OneWay,
    }

    /// <summary>The groupings the grain gauges list their weight settings and diagnostics in.</summary>
    public static class ReservedPropertyGroupings
    {
        public static DevicePropertyGrouping WeightCategory { get; } = new("Weight", "Weight", 1, 0);

        public static DevicePropertyGrouping WeightSensorGrouping { get; } = new("Weight", "WeightSensor", 1, 1);
    }

    /// <summary>The validator and formatter of grain gauge weight data sources.</summary>
    public static class GrainGageDataUnits
    {
        public static IDevicePropertyValueValidator WeightDataSourceValidator { get; } = new DecimalPropertyValueValidator(-1000, 100000, 3);

        public static IDevicePropertyValueFormatter WeightDataSourceFormatter { get; } = new DecimalValueFormatter(5, 3);
    }
}

namespace DorneBex.Core.IO
{
    public static class PathStringExtensions
    {
        /// <summary>The path joined with a relative path (the maker's DirectoryPath.Combine on a plain string).</summary>
        public static string Combine(this string path, string relativePath) => Path.Combine(path, relativePath);
    }
}

namespace ELBELIA.Devices.Firmware
{
    /// <summary>Finds firmware for a device's modules and checks that the modules run a version the device needs.</summary>
    public abstract class FirmwareInstaller : IFirmwareInstaller
    {
        private readonly List<string> _searchPaths = new();

        protected FirmwareInstaller(FirmwareVersionRequirement requirement) => Requirement = requirement;

        public FirmwareVersionRequirement Requirement { get; }

        public void AddSearchPath(string path)
        {
            if (!_searchPaths.Contains(path))
            {
                _searchPaths.Add(path);
            }
        }

        public void ValidateFirmwareVersionRequirement(FirmwareVersion version)
        {
            if (!Requirement.IsMetBy(version))
            {
                throw new FirmwareUpdateRequiredException($"Firmware {version} is older than the required {Requirement.RequiredVersion}.");
            }
        }

        /// <summary>Reads the modules' firmware versions (the device's own node when the list is empty) and checks them.</summary>
        public abstract Task ValidateFirmwareVersionRequirement(IImmutableList<IDeviceModule> modules, int timeoutMilliseconds);
    }

    /// <summary>Something whose firmware version can be read from its node.</summary>
    public interface IFirmwareVersionSource
    {
        Task<FirmwareVersion?> ReadFirmwareVersion(int timeoutMilliseconds);
    }
}

namespace ELBELIA.Devices.VCG
{
    public enum VcgErrors
    {
        None = 0,
        NotCalibrated = 300,
        InvalidCoefficientZero = 301,
        InvalidCoefficientNotANumber = 302,
        InvalidCoefficientInfinity = 303,
        InvalidCoefficientNegativeInfinity = 304,
        InvalidCoefficientEdgeCase = 305,
        LoadCellFault = 400,
        GatewayBufferOverflow = 516,
    }

    /// <summary>A device that reaches its nodes over a CAN port of its own (a panel, a wireless bridge).</summary>
    public interface IHmCanModule
    {
        ICanPort CanPort { get; }
    }

    /// <summary>A VCG grain gauge device as its attachments, diagnostics and calibration see it.</summary>
    public interface IVCGDevice : IPlotCollector
    {
        GrainGageType GrainGageType { get; }
        IEnumerable<IActuator> Actuators { get; }
        IReadOnlyList<IPlotCollectorAttachment> AttachedDevices { get; }
        bool IsGleanModeActive { get; }
        bool IsDiagnosticsEnabled { get; }
        Task DisableDiagnostics();
        Task EnterGlean();
        Task ExitGlean();
        Task Tare();
    }

    /// <summary>The firmware installer of the VCG devices: checks the node's firmware version against the requirement.</summary>
    public class VCGFirmwareInstaller : FirmwareInstaller
    {
        private readonly object _device;
        private readonly ILogger _logger;

        public VCGFirmwareInstaller(object device, INamedSerialPortProvider serialPortProvider, FirmwareVersionRequirement requirement,
            ILoggerFactory loggerFactory)
            : base(requirement)
        {
            _device = device;
            _logger = loggerFactory.CreateLogger<VCGFirmwareInstaller>();
        }

        /// <summary>Whether the actuator modules of the device are checked too.</summary>
        public bool SupportActuatorModules { get; set; } = true;

        public override async Task ValidateFirmwareVersionRequirement(IImmutableList<IDeviceModule> modules, int timeoutMilliseconds)
        {
            var sources = modules.OfType<IFirmwareVersionSource>().ToList();
            if (sources.Count == 0 && _device is IFirmwareVersionSource own)
            {
                sources.Add(own);
            }

            foreach (var source in sources)
            {
                var version = await source.ReadFirmwareVersion(timeoutMilliseconds).ConfigureAwait(false) ??
                              throw new FirmwareUpdateRequiredException("The firmware version could not be read.");
                _logger.LogDebug("Firmware {Version} (needs {Required})", version, Requirement.RequiredVersion);
                ValidateFirmwareVersionRequirement(version);
            }
        }
    }

    /// <summary>What is known of a module's firmware.</summary>
    public class FirmwareInfo
    {
        public FirmwareVersion? Version { get; set; }

        /// <summary>Forgets the version read, so the next validation reads it again.</summary>
        public void InvalidateVersion() => Version = null;
    }

    /// <summary>A hardware module of a VCG device, at a node of its bus.</summary>
    public class VCGHardwareModule : DeviceModule, IVCGModule, IFirmwareVersionSource
    {
        private readonly string _name;

        public VCGHardwareModule(VCGDevice device, string name, byte nodeId, ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            VcgDevice = device;
            _name = name;
        }

        public VCGDevice VcgDevice { get; }

        public override string? ModuleName => _name;

        public IVCGCommandRegistry CommandRegistry => ((IVCGCommunication)VcgDevice).CommandRegistry;

        public FirmwareInfo FirmwareInfo { get; } = new();

        public virtual Task Enable()
        {
            IsEnabled = true;
            return Task.CompletedTask;
        }

        public async Task<FirmwareVersion?> ReadFirmwareVersion(int timeoutMilliseconds)
        {
            FirmwareInfo.Version ??= await VcgDevice.ReadFirmwareVersion(timeoutMilliseconds).ConfigureAwait(false);
            return FirmwareInfo.Version;
        }
    }

    /// <summary>The gauge's live diagnostics: the chamber weight and the streamed load cell values.</summary>
    public class DiagnosticModule : VCGHardwareModule
    {
        public DiagnosticModule(VCGDevice device, ILoggerFactory loggerFactory)
            : base(device, "Diagnostics", 0x38, loggerFactory)
        {
            var kg = new DevicePropertyUnits(Unit.Kilograms, Unit.Kilograms, Unit.Pounds);
            ChamberWeight = RegisterProperty(new DeviceProperty<double>(nameof(ChamberWeight), "Chamber Weight", formatter: new DecimalValueFormatter(4, 3),
                units: kg)).AsDiagnostic(ReservedPropertyGroupings.WeightCategory);
        }

        public MoistureSensorType? MoistureTypeOverride { get; set; }

        public DeviceProperty<double> ChamberWeight { get; }

        public override Task Enable()
        {
            if (VcgDevice.VcgCommands is { } commands)
            {
                commands.H2PlotData.ChamberWeight.ValueReceived -= OnChamberWeight;
                commands.H2PlotData.ChamberWeight.ValueReceived += OnChamberWeight;
            }

            return base.Enable();
        }

        private void OnChamberWeight(object? sender, DevicePropertyValueReceivedEventArgs e) => TrySetPropertyValue(ChamberWeight.Name, e.Value);
    }

    /// <summary>The DSP tilt settings node.</summary>
    public class DspTiltSettingsModule : VCGHardwareModule
    {
        public DspTiltSettingsModule(VCGDevice device, byte nodeId, ILoggerFactory loggerFactory)
            : base(device, "DSP Tilt", nodeId, loggerFactory)
        {
        }
    }

    /// <summary>
    /// A grain gauge on a VCG node. Collection and cycles go to the node; the node's state reports drive the plot
    /// workflow (events, attachment hooks, data aggregation).
    /// </summary>
    public abstract class VCGDevice : PlotCollector, IVCGDevice, IVCGFirmwareDevice, IVcgCommandSink, IFirmwareVersionSource
    {
        private readonly string _deviceName;
        private readonly Dictionary<string, DevicePropertyMetadata> _metadataOverrides = new();
        private readonly List<TaskCompletionSource> _plotDataWaiters = new();
        private readonly List<TaskCompletionSource> _cycleDataWaiters = new();
        private VcgDeviceCommands? _vcgCommands;
        private GrainGageType _lastGrainGageType;

        protected VCGDevice(string configurationRoot, string deviceRoot, INamedSerialPortProvider serialPortProvider, ITimerProvider timerProvider,
            IDeviceScriptRunner scriptRunner, ILoggerFactory loggerFactory, string name)
            : base(scriptRunner, loggerFactory)
        {
            ConfigurationRoot = configurationRoot;
            DeviceRoot = deviceRoot;
            _deviceName = name;
            Weight = ComponentContainer.CreateProperty<double>("Weight", new DevicePropertyMetadata("Weight"),
                new DevicePropertyValueMetadata(GrainGageDataUnits.WeightDataSourceValidator, GrainGageDataUnits.WeightDataSourceFormatter,
                    new DevicePropertyUnits(Unit.Kilograms, Unit.Kilograms, Unit.Pounds)));
            GrainMeasurementAggregator.AddAggregatedProperty(Weight, AggregationMode.Sum);
        }

        // ---- identity and paths

        public override string Name => _deviceName;

        public virtual string ModuleName => _deviceName;

        public override string DisplayName => GetDisplayName();

        public string ConfigurationRoot { get; }

        public string DeviceRoot { get; }

        public string SettingsRoot => Path.Combine(ConfigurationRoot, "Settings");

        public virtual string SettingsFilepath => Path.Combine(SettingsRoot, _deviceName + "Settings.xml");

        public virtual string TempSettingsFilepath => SettingsFilepath + ".sdw";

        protected virtual string GetDisplayName() => Name;

        // ---- commands, modules and processor

        /// <summary>The commands of the device's gauge node; setting them registers them and follows the node's reports.</summary>
        public VcgDeviceCommands VcgCommands
        {
            get => _vcgCommands!;
            protected set
            {
                _vcgCommands = value;
                foreach (var command in value.All)
                {
                    CommandRegistry.RegisterCommand(command);
                }

                foreach (var property in value.SdoProperties)
                {
                    RegisterProperty(property).AsSetting(VCGPropertyGroups.SystemSettings);
                }

                value.H2StateInfo.VCGPlotStart += WhenNodePlotStarts;
                value.H2StateInfo.VCGCycleStart += WhenNodeCycleStarts;
                value.H2StateInfo.VCGCycleComplete += WhenNodeCycleCompletes;
                value.H2StateInfo.VCGPlotComplete += WhenNodePlotCompletes;
                value.H2PlotData.CycleWeight.ValueReceived += WhenCycleWeightReceived;
                value.SystemSettings.GrainGageType.ValueReceived += WhenGrainGageTypeReceived;
            }
        }

        public IVCGCommandRegistry CommandRegistry { get; } = new VCGCommandRegistry();

        /// <summary>
        /// The processor the device's commands run on. One the device opened itself (on enable) is closed when the device
        /// lets go of it; one it was handed (a parent's) is left to its owner.
        /// </summary>
        public VCGCommandProcessor? CommandProcessor
        {
            get => _commandProcessor;
            protected set
            {
                var old = _commandProcessor;
                _commandProcessor = value;
                if (old != null && ReferenceEquals(old, _ownedProcessor) && !ReferenceEquals(old, value))
                {
                    _ownedProcessor = null;
                    old.DisposeAsync().AsTask().SafeFireAndForget(Logger);
                }
            }
        }

        private VCGCommandProcessor? _commandProcessor;
        private VCGCommandProcessor? _ownedProcessor;

        public DiagnosticModule DiagnosticModule { get; protected set; } = null!;

        public DspTiltSettingsModule DspTiltSettingsModule { get; protected set; } = null!;

        public VCGHardwareModule DspModule { get; protected set; } = null!;

        public event EventHandler? CommandInitializationComplete;

        protected void RaiseCommandInitializationComplete(object sender, EventArgs e) => CommandInitializationComplete?.Invoke(sender, e);

        /// <summary>The device's command processor: the current one, else a new one on the device's CAN port.</summary>
        public VCGCommandProcessor GetVCGCommandProcessor() =>
            CommandProcessor ?? new VCGCommandProcessor(this, GetCanPort(), LoggerFactory.CreateLogger<VCGCommandProcessor>());

        /// <summary>The CAN port of the device: the host's port named after the module (a stand-in gauge's).</summary>
        protected virtual ICanPort GetCanPort(string portName = null!) => H2GaugeStandIn.Open(portName ?? ModuleName);

        public ValueTask SendFrame(CanData frame) =>
            CommandProcessor is { IsEnabled: true } processor ? processor.Send(frame) : throw new DeviceCommandException($"{Name} is not connected.");

        public IList<IDeviceModule> GetHardwareModules() => DeviceModules.OfType<VCGHardwareModule>().Cast<IDeviceModule>().ToList();

        public IEnumerable<IActuator> Actuators =>
            VcgCommands?.ActuatorCommands.Commands.Where(a => a.IsConnected).Cast<IActuator>() ?? [];

        // ---- flags

        public bool SkipSettingsRefresh { get; set; }

        public bool SkipModuleValidation { get; set; }

        public bool SkipInitialization { get; set; }

        public bool IsEnabling { get; protected set; }

        public bool RepetitiveWeightSupported { get; protected set; } = true;

        public bool IsGleanModeActive { get; private set; }

        public NodeState NodeState => VcgCommands?.Heartbeat.NodeState ?? NodeState.BootUp;

        public GrainGageType GrainGageType => VcgCommands?.SystemSettings.GrainGageType.Value ?? GrainGageType.GenII;

        public event EventHandler<DevicePropertyChangedEventArgs<GrainGageType>>? GrainGageTypeChanged;

        // ---- properties

        public DeviceProperty<double> Weight { get; }

        public DeviceProperty<int>? CycleTime { get; protected set; }

        public GrainMeasurementAggregator GrainMeasurementAggregator { get; } = new();

        public Stopwatch CycleTimer { get; } = new();

        public int CurrentObserver { get; protected set; } = 1;

        public int CurrentCycle { get; protected set; } = 1;

        public int CurrentPlot { get; protected set; }

        public int CurrentVCGCycle { get; protected set; }

        public int CurrentSubCycle { get; protected set; }

        public bool IsFlush { get; protected set; }

        public List<VcgErrors> IgnoredVcgErrors { get; } = new();

        public override IDescriptionProvider? DescriptionProvider => new MetadataDescriptions(this);

        public event EventHandler<AsyncEventArgs>? SettingsSaved;

        public event EventHandler<AsyncEventArgs>? Tared;

        public event EventHandler? TareCheckCompleted;

        public event EventHandler<AsyncEventArgs>? DataReceived;

        protected void OverrideMetadata(string propertyName, DevicePropertyMetadata metadata) => _metadataOverrides[propertyName] = metadata;

        public DevicePropertyMetadata? GetMetadata(string propertyName) =>
            _metadataOverrides.TryGetValue(propertyName, out var metadata) ? metadata : null;

        protected DeviceSetting<T> RegisterSetting<T>(string name, string displayName, string description, DevicePropertyGrouping group,
            IDevicePropertyValueValidator? valueValidator = null, IDevicePropertyValueFormatter? valueFormatter = null,
            DevicePropertyUnits? units = null, T defaultValue = default!)
        {
            var setting = new DeviceSetting<T>(name, displayName, description, group, validator: valueValidator, formatter: valueFormatter,
                units: units, defaultValue: defaultValue);
            RegisterProperty(setting).AsSetting(group);
            return setting;
        }

        public bool HasSetting(IDeviceProperty property) => property is DeviceProperty { IsSetting: true } p && ReferenceEquals(p.Owner, this);

        public void UnregisterSetting(IDeviceProperty property)
        {
            if (property is DeviceProperty p)
            {
                p.SettingGroup = null;
            }
        }

        public bool HasDataSource(IDeviceProperty property) => property is DeviceProperty { IsDataSource: true } p && ReferenceEquals(p.Owner, this);

        public void RegisterDataSource(IDeviceProperty property)
        {
            if (property is DeviceProperty p)
            {
                if (p.Owner == null)
                {
                    RegisterProperty(p);
                }

                p.AsDataSource();
            }
        }

        public bool HasDiagnostic(IDeviceProperty property) => property is DeviceProperty { IsDiagnostic: true };

        // ---- settings: SDO values kept in the settings file, refreshed from and written to the node

        /// <summary>Loads the setting values kept in the settings file (nothing when there is none yet).</summary>
        protected void LoadSettingsFromDisk()
        {
            if (!File.Exists(SettingsFilepath))
            {
                return;
            }

            var root = XDocument.Load(SettingsFilepath).Root!;
            foreach (var element in root.Elements("Setting"))
            {
                var name = (string)element.Attribute("Name")!;
                if (HasProperty(name))
                {
                    TrySetPropertyValue(name, (string?)element.Attribute("Value"), coerce: true);
                }
            }
        }

        /// <summary>Reads the node's SDO settings into the device.</summary>
        public async Task RefreshSettings()
        {
            foreach (var command in VcgCommands.All.OfType<SdoCommand>())
            {
                await command.ReadAll().ConfigureAwait(false);
            }
        }

        /// <summary>Writes the settings file the device compares its node with (the shadow copy).</summary>
        public Task InvalidateShadowSettings()
        {
            Directory.CreateDirectory(SettingsRoot);
            WriteSettings(TempSettingsFilepath);
            return Task.CompletedTask;
        }

        /// <summary>Writes the settings to the node and to the settings file.</summary>
        protected override async Task SaveSettingsCore()
        {
            if (CommandProcessor?.IsEnabled == true)
            {
                foreach (var command in VcgCommands.All.OfType<SdoCommand>())
                {
                    await command.StoreAll().ConfigureAwait(false);
                }
            }

            Directory.CreateDirectory(SettingsRoot);
            WriteSettings(SettingsFilepath);
            await SettingsSaved.InvokeAsync(this, new AsyncEventArgs()).ConfigureAwait(false);
        }

        private void WriteSettings(string path)
        {
            var settings = Settings.SelectMany(c => c.PropertyGroups).SelectMany(g => g.Properties)
                .Select(p => new XElement("Setting", new XAttribute("Name", p.Name), new XAttribute("Value", Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty)));
            new XDocument(new XElement("Settings", settings)).Save(path);
        }

        /// <summary>Hook for a device to raise the settings it needs (the base keeps them).</summary>
        protected virtual Task OverrideSettings() => Task.CompletedTask;

        public async Task FactoryReset()
        {
            await VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.FactoryReset).ConfigureAwait(false);
        }

        public ValueTask NotifySettingsChanged() => RaiseSettingsChanged();

        public void NotifyWarningOccurred(WarningEventArgs args) => RaiseWarningOccurred(args);

        public void NotifyErrorOccurred(ErrorEventArgs args) => RaiseErrorOccurred(args);

        // ---- enable / disable

        /// <summary>Connects to the node: command processor on the CAN port, node started, firmware checked, settings read.</summary>
        protected override async Task<bool> EnableDevice()
        {
            if (CommandProcessor == null)
            {
                var processor = GetVCGCommandProcessor();
                _ownedProcessor = processor;
                CommandProcessor = processor;
            }

            CommandProcessor.ActivateCommands(CommandRegistry);
            await CommandProcessor.Enable().ConfigureAwait(false);
            if (!await VcgCommands.Heartbeat.StartNode(TimeSpan.FromSeconds(2)).ConfigureAwait(false))
            {
                throw new DeviceEnableException($"{Name}: the gauge node 0x{VcgCommands.NodeId:X2} did not answer.");
            }

            await ValidateFirmwareVersions().ConfigureAwait(false);
            if (!SkipSettingsRefresh)
            {
                await RefreshSettings().ConfigureAwait(false);
            }

            return CommandProcessor.IsEnabled;
        }

        protected override async Task DisableDevice()
        {
            await base.DisableDevice().ConfigureAwait(false);
            if (CommandProcessor != null)
            {
                await CommandProcessor.DisposeAsync().ConfigureAwait(false);
                CommandProcessor = null;
            }

            foreach (var command in CommandRegistry)
            {
                command.Reset();
            }
        }

        /// <summary>Takes the node's actuators off the device (disconnected, their reports no longer handled).</summary>
        protected Task RemoveActuatorModules()
        {
            var actuators = VcgCommands.ActuatorCommands.Commands;
            foreach (var actuator in actuators)
            {
                actuator.Reset();
                CommandProcessor?.DeactivateCommand(actuator);
            }

            return Task.CompletedTask;
        }

        /// <summary>Checks the firmware of the device's modules.</summary>
        protected virtual async Task ValidateFirmwareVersions()
        {
            foreach (var installer in FirmwareInstallers)
            {
                await installer.ValidateFirmwareVersionRequirement(ImmutableList<IDeviceModule>.Empty, 2000).ConfigureAwait(false);
            }
        }

        public IEnumerable<FirmwareInstaller> FirmwareInstallers =>
            GetHardwareModules().OfType<IVCGModule>().Select(GetFirmwareInstaller).Where(i => i != null).Distinct().ToList();

        protected abstract FirmwareInstaller GetFirmwareInstaller(IVCGModule module);

        public async Task<FirmwareVersion?> ReadFirmwareVersion(int timeoutMilliseconds)
        {
            var raw = await ReadNodeValue(H2Sdo.FirmwareVersion, timeoutMilliseconds).ConfigureAwait(false);
            return raw == null ? null : new FirmwareVersion(new Version((raw.Value >> 16) & 0xFF, (raw.Value >> 8) & 0xFF, raw.Value & 0xFF));
        }

        private async Task<int?> ReadNodeValue(ushort index, int timeoutMilliseconds)
        {
            var reply = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            var reader = new NodeValueReader(this, VcgCommands.NodeId, index, reply);
            CommandProcessor!.ActivateCommand(reader);
            try
            {
                await SendFrame(new CanData(0, 0, VcgCommands.NodeId, H2Frames.Sdo(H2Frames.SdoRead, index, 0), PacketType.Sdo)).ConfigureAwait(false);
                return await Task.WhenAny(reply.Task, Task.Delay(timeoutMilliseconds)).ConfigureAwait(false) == reply.Task ? reply.Task.Result : null;
            }
            finally
            {
                CommandProcessor?.DeactivateCommand(reader);
            }
        }

        /// <summary>Checks that the node's modules answered.</summary>
        protected Task ValidateModules()
        {
            if (VcgCommands.Heartbeat.NodeState != NodeState.Operational)
            {
                throw new DeviceEnableException($"{Name}: the gauge node is {VcgCommands.Heartbeat.NodeState}.");
            }

            return Task.CompletedTask;
        }

        /// <summary>Brings the node to its start state: the Initialization script if there is one, then out of harvest.</summary>
        protected async Task InitializeVCG()
        {
            if (ScriptRunner is IDeviceScriptRunner runner && runner.HasDeviceScript(DeviceScriptType.Initialization))
            {
                await RunDeviceScript(DeviceScriptType.Initialization).ConfigureAwait(false);
            }

            await VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.ExitHarvest).ConfigureAwait(false);
        }

        protected virtual Task<string> ConfigureGrainGageType() => Task.FromResult(string.Empty);

        protected virtual bool CanProceed(int observer, int currentCycle, int cycleCount, bool flush) => true;

        /// <summary>The message for an error the node reports; null for the ignored ones.</summary>
        public virtual Task<string> HandleError(VcgErrors error) =>
            Task.FromResult(IgnoredVcgErrors.Contains(error) ? null! : $"{DisplayName} reported error {(int)error} ({error}).");

        // ---- collection and cycles

        protected override async Task StartCollection(CollectionMode collectionMode)
        {
            ResetDataAggregation();
            await VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.EnterHarvestMode,
                collectionMode == CollectionMode.Plot ? GatewayCollectionMode.Plot : GatewayCollectionMode.Cycle).ConfigureAwait(false);
        }

        protected override async Task StopCollection(CollectionMode collectionMode)
        {
            await VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.ExitHarvest).ConfigureAwait(false);
        }

        public Task Cycle() => Cycle(CollectionMode);

        /// <summary>Runs the Plot script of each observer, or asks the node for a data capture when there is none.</summary>
        protected override async Task Cycle(CollectionMode collectionMode)
        {
            var scripts = new List<QueuedScriptExecution>();
            for (var observer = 1; observer <= TotalObservers; observer++)
            {
                var (valid, execution) = QueueScript(CycleScriptType.Plot, observer);
                if (valid)
                {
                    scripts.Add(execution);
                }
                else if (observer == 1)
                {
                    await VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.TriggerDataCapture).ConfigureAwait(false);
                }
            }

            await QueuedScriptExecution.WhenAll(scripts.ToArray()).ConfigureAwait(false);
        }

        /// <summary>Starts the cycle script of the observer if one is loaded.</summary>
        protected (bool Valid, QueuedScriptExecution Execution) QueueScript(CycleScriptType scriptType, int observer)
        {
            if (ScriptRunner is not IDeviceScriptRunner runner || !runner.HasCycleScript(scriptType, observer))
            {
                return (false, null!);
            }

            return (true, new QueuedScriptExecution(Task.Run(() => runner.RunCycleScript(this, scriptType, observer))));
        }

        protected Task RunDeviceScript(DeviceScriptType scriptType, params ScriptVariable[] variables) =>
            ((IDeviceScriptRunner)ScriptRunner).RunDeviceScript(this, scriptType, variables);

        /// <summary>Reports the scripts that did not validate.</summary>
        protected void NotifyResults(List<ScriptValidationItem> results)
        {
            foreach (var result in results)
            {
                Logger.LogWarning("{Device}: script {Script} in {Path}: {Result}", Name, result.ScriptName, result.ScriptPath, result.Result);
            }
        }

        public virtual async Task Tare()
        {
            await VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.TareAll).ConfigureAwait(false);
            await RaiseTared().ConfigureAwait(false);
        }

        protected Task RaiseTared() => Tared.InvokeAsync(this, new AsyncEventArgs());

        protected void OnTareCheckComplete() => TareCheckCompleted?.Invoke(this, EventArgs.Empty);

        /// <summary>The property a tare of the given type zeroes.</summary>
        internal virtual IDeviceProperty GetTareDeviceProperty(TareType type) => Weight;

        public async Task EnterGlean()
        {
            if (ScriptRunner is IDeviceScriptRunner runner && runner.HasDeviceScript(DeviceScriptType.StartGlean))
            {
                await RunDeviceScript(DeviceScriptType.StartGlean).ConfigureAwait(false);
            }

            IsGleanModeActive = true;
        }

        public async Task ExitGlean()
        {
            if (ScriptRunner is IDeviceScriptRunner runner && runner.HasDeviceScript(DeviceScriptType.StopGlean))
            {
                await RunDeviceScript(DeviceScriptType.StopGlean).ConfigureAwait(false);
            }

            IsGleanModeActive = false;
        }

        protected void ResetDataAggregation()
        {
            GrainMeasurementAggregator.Reset();
            CurrentCycle = 1;
            CurrentVCGCycle = 0;
        }

        /// <summary>Completes when the next data of the type has been received (the plot or cycle values are in).</summary>
        protected Task AwaitDataReceived(GrainGageDataType dataType, int plot, int observer, int cycle, int vcgCycle)
        {
            var waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var waiters = dataType == GrainGageDataType.Plot ? _plotDataWaiters : _cycleDataWaiters;
            lock (waiters)
            {
                waiters.Add(waiter);
            }

            return waiter.Task;
        }

        protected async Task NotifyCycleDataReceived(int cycle)
        {
            Release(_cycleDataWaiters);
            await DataReceived.InvokeAsync(this, new AsyncEventArgs()).ConfigureAwait(false);
        }

        protected async Task NotifyPlotDataReceived()
        {
            Release(_plotDataWaiters);
            await DataReceived.InvokeAsync(this, new AsyncEventArgs()).ConfigureAwait(false);
        }

        private static void Release(List<TaskCompletionSource> waiters)
        {
            TaskCompletionSource[] released;
            lock (waiters)
            {
                released = waiters.ToArray();
                waiters.Clear();
            }

            foreach (var waiter in released)
            {
                waiter.TrySetResult();
            }
        }

        public override CycleValue GetCycleValue(IDataSourceProperty dataSource, int observer, int currentCycle, int range, int row) =>
            GrainMeasurementAggregator.IsAggregated(dataSource)
                ? CycleValue.WithoutDependencies(GrainMeasurementAggregator.GetValue(dataSource, observer, GrainGageDataType.Cycle), dataSource.DevicePropertyUnits)
                : base.GetCycleValue(dataSource, observer, currentCycle, range, row);

        public override PlotValue? GetPlotValue(IDataSourceProperty dataSource, int observer, int completedCycles, int range, int row) =>
            GrainMeasurementAggregator.IsAggregated(dataSource)
                ? PlotValue.WithoutDependencies(GrainMeasurementAggregator.GetValue(dataSource, observer, GrainGageDataType.Plot), dataSource.DevicePropertyUnits)
                : base.GetPlotValue(dataSource, observer, completedCycles, range, row);

        // ---- the node's reports

        private async void WhenNodePlotStarts(object? sender, VCGCycleEventArgs e) => await e.HandleAsync(async () =>
        {
            CurrentObserver = e.Observer;
            IsFlush = e.IsFlush;
            CurrentCycle = 1;
            CurrentSubCycle = 0;
            GrainMeasurementAggregator.Reset(e.Observer);
            await OnPlotStarted(e.Observer, CurrentCycle).ConfigureAwait(false);
        });

        private async void WhenNodeCycleStarts(object? sender, VCGCycleEventArgs e) => await e.HandleAsync(async () =>
        {
            IsCycling = true;
            CurrentVCGCycle++;
            CurrentSubCycle = CurrentCycle;
            CycleTimer.Restart();
            await OnCycleStarted(e.Observer, CurrentCycle, e.IsFlush).ConfigureAwait(false);
        });

        private void WhenCycleWeightReceived(object? sender, DevicePropertyValueReceivedEventArgs e)
        {
            if (Weight.Owner != null)
            {
                Weight.TrySetValue(Convert.ToDouble(e.Value, System.Globalization.CultureInfo.InvariantCulture));
            }

            GrainMeasurementAggregator.AddCycleData(Weight, CurrentCycle, CurrentObserver, e.Value);
        }

        private async void WhenNodeCycleCompletes(object? sender, VCGCycleEventArgs e) => await e.HandleAsync(async () =>
        {
            CycleTimer.Stop();
            IsCycling = false;
            await NotifyCycleDataReceived(CurrentCycle).ConfigureAwait(false);
            await OnCycleCompleted(e.Observer, CurrentCycle, e.IsFlush).ConfigureAwait(false);
            CurrentCycle++;
        });

        private async void WhenNodePlotCompletes(object? sender, VCGCycleEventArgs e) => await e.HandleAsync(async () =>
        {
            await NotifyPlotDataReceived().ConfigureAwait(false);
            await OnPlotCompleted(e.Observer, CurrentCycle - 1).ConfigureAwait(false);
        });

        private void WhenGrainGageTypeReceived(object? sender, DevicePropertyValueReceivedEventArgs e)
        {
            var type = GrainGageType;
            if (type != _lastGrainGageType)
            {
                var old = _lastGrainGageType;
                _lastGrainGageType = type;
                GrainGageTypeChanged?.Invoke(this, new DevicePropertyChangedEventArgs<GrainGageType>(VcgCommands.SystemSettings.GrainGageType, old, type));
            }
        }

        protected override async ValueTask DisposeAsyncCore()
        {
            await base.DisposeAsyncCore().ConfigureAwait(false);
            if (CommandProcessor != null)
            {
                await CommandProcessor.DisposeAsync().ConfigureAwait(false);
                CommandProcessor = null;
            }
        }

        /// <summary>Descriptions of the device's properties, with the overridden metadata first.</summary>
        private sealed class MetadataDescriptions : IDescriptionProvider
        {
            private readonly VCGDevice _device;

            public MetadataDescriptions(VCGDevice device) => _device = device;

            public string GetDescription(string propertyName) =>
                _device.GetMetadata(propertyName)?.Description ?? (_device.HasProperty(propertyName) ? _device.GetProperty(propertyName).Description : null)!;
        }

        /// <summary>Takes the reply to one SDO read of the device's own.</summary>
        private sealed class NodeValueReader : VcgDeviceCommand
        {
            private readonly ushort _index;
            private readonly TaskCompletionSource<int> _reply;

            public NodeValueReader(IVcgCommandSink device, byte nodeId, ushort index, TaskCompletionSource<int> reply)
                : base(device, nodeId, null)
            {
                _index = index;
                _reply = reply;
            }

            public override ValueTask<bool> Process(CanData frame)
            {
                if (frame.PacketType != PacketType.Sdo || frame.Data.Length < 7 || H2Frames.SdoIndex(frame.Data) != _index)
                {
                    return ValueTask.FromResult(false);
                }

                _reply.TrySetResult(H2Frames.SdoValue(frame.Data));
                return ValueTask.FromResult(true);
            }
        }
    }
}
