// Stands in for the host's H-Series grain gauge device (ELBELIA.Devices.VCG.H2GrainGage) and its plugin creator base
// (ELBELIA.Devices.HSeriesGG.H2GrainGageDeviceCreator): a VCG device on gauge node 0x38 with its diagnostic, DSP and
// DSP tilt modules, weight and moisture data sources, script loading and calibration hooks; the creator builds the
// device a derived creator makes and disposes it on destroy.
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Plugins;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SELVEREN.Common.Units;

// The H2 plugin overrides the gauge's internal tare mapping (GetTareDeviceProperty).
[assembly: InternalsVisibleTo("ELBELIA.H2.Generic.Plugin")]

namespace ELBELIA.Devices.VCG
{
    public class H2GrainGage : VCGDevice
    {
        public const byte GaugeNodeId = 0x38;

        private readonly VCGFirmwareInstaller _firmwareInstaller;

        public H2GrainGage(string configurationRoot, string deviceRoot, string name, INamedSerialPortProvider serialPortProvider,
            ITimerProvider timerProvider, IDeviceScriptRunner scriptRunner, ILoggerFactory? loggerFactory)
            : base(configurationRoot, deviceRoot, serialPortProvider, timerProvider, scriptRunner, loggerFactory ?? NullLoggerFactory.Instance, name)
        {
            var lf = LoggerFactory;
            VcgCommands = VcgDeviceCommands.CreateInstance(this, GaugeNodeId, lf);
            RaiseCommandInitializationComplete(this, EventArgs.Empty);

            DiagnosticModule = new DiagnosticModule(this, lf);
            AddModuleWithoutEvents(DiagnosticModule);
            DspTiltSettingsModule = new DspTiltSettingsModule(this, 0x3A, lf);
            AddModuleWithoutEvents(DspTiltSettingsModule);
            DspModule = new VCGHardwareModule(this, "DSP Module", GaugeNodeId, lf);
            AddModuleWithoutEvents(DspModule);

            _firmwareInstaller = new VCGFirmwareInstaller(this, serialPortProvider, FirmwareVersionRequirement, lf);

            RegisterProperty(Weight).AsDataSource();
            Moisture = RegisterProperty(new DeviceProperty<double>(nameof(Moisture), "Moisture", formatter: new DecimalValueFormatter(2, 1),
                units: new DevicePropertyUnits(Unit.None))).AsDataSource();
            CollectionMode = CollectionMode.Plot;
            ConfigureScriptEngine();
        }

        /// <summary>The oldest gauge firmware the H-Series devices run on.</summary>
        public static FirmwareVersionRequirement FirmwareVersionRequirement { get; } =
            FirmwareVersionRequirement.ForMinimumVersion(new FirmwareVersion(new Version(7, 0, 0)), false);

        /// <summary>The gauge's command set (the same object as <see cref="VCGDevice.VcgCommands" />).</summary>
        public VcgDeviceCommands Commands => VcgCommands;

        public DeviceProperty<double> Moisture { get; }

        public DeviceProperty<double> MoistureDataSource => Moisture;

        public string ScriptsPath { get; protected set; } = string.Empty;

        public virtual TestWeightType TestWeightType => TestWeightType.None;

        public override string ImagePath => ImageName ?? "H2";

        internal string? ImageName { get; set; }

        public void AddFirmwareSearchPath(string path) => _firmwareInstaller.AddSearchPath(path);

        protected override FirmwareInstaller GetFirmwareInstaller(IVCGModule module) => _firmwareInstaller;

        /// <summary>A property of the device that stands for another (a module's, a command's), under its own name.</summary>
        protected DeviceProperty<T> RegisterAlias<T>(string name, DevicePropertyMetadata metadata, DeviceProperty source, DevicePropertySyncMode syncMode,
            DevicePropertyValueMetadata? valueMetadata = null)
        {
            var alias = new DeviceProperty<T>(name, metadata.DisplayName, metadata.Description,
                validator: valueMetadata?.Validator ?? source.Validator, formatter: valueMetadata?.Formatter ?? source.Formatter,
                units: valueMetadata?.Units ?? source.DevicePropertyUnits);
            RegisterProperty(alias);
            if (syncMode == DevicePropertySyncMode.OneWay)
            {
                source.ValueReceived += (_, e) => alias.TrySetValue(e.Value);
                if (source.Value != null)
                {
                    alias.TrySetValue(source.Value);
                }
            }

            return alias;
        }

        protected virtual void ConfigureScriptEngine()
        {
            ScriptRunner.Header.Add("from vcg import *");
        }

        /// <summary>Loads the device's scripts; the ones that did not validate are returned.</summary>
        protected virtual List<ScriptValidationItem> LoadScripts() => new();

        protected override async Task<bool> EnableDevice()
        {
            LoadSettingsFromDisk();
            NotifyResults(LoadScripts());
            if (!await base.EnableDevice().ConfigureAwait(false))
            {
                return false;
            }

            await ValidateModules().ConfigureAwait(false);
            await DiagnosticModule.Enable().ConfigureAwait(false);
            await DspModule.Enable().ConfigureAwait(false);
            if (!SkipInitialization)
            {
                await InitializeVCG().ConfigureAwait(false);
            }

            return true;
        }

        /// <summary>Takes a calibration sample: one plot from the gauge, its values reset first.</summary>
        public virtual async Task ProcessCalibrationSample(double? knownMoisture, double? knownTestWeight)
        {
            ResetDataAggregation();
            await Cycle(CollectionMode.Plot).ConfigureAwait(false);
        }

        /// <summary>Runs a calibration cycle on the gauge.</summary>
        public virtual async Task RunCalibrationCycle()
        {
            ResetDataAggregation();
            await Cycle(CollectionMode.Plot).ConfigureAwait(false);
        }

        internal override IDeviceProperty GetTareDeviceProperty(TareType type) => type switch
        {
            TareType.Moisture => Moisture,
            _ => base.GetTareDeviceProperty(type),
        };
    }
}

namespace ELBELIA.Devices.HSeriesGG
{
    /// <summary>The creator base of the H-Series grain gauge plugins: builds the device the derived creator makes.</summary>
    public abstract class H2GrainGageDeviceCreator : IPluginCreator, IPluginServiceConfigurer
    {
        protected ImmutableDictionary<string, object?>? InternalConfigurationData { get; set; }

        public virtual ImmutableDictionary<string, object?> ConfigurationData =>
            InternalConfigurationData ??= ImmutableDictionary<string, object?>.Empty.Add("subgroup", ReservedPluginSubGroups.GrainGageDevice);

        ImmutableDictionary<string, object> IPluginCreator.ConfigurationData => ConfigurationData!;

        public PluginConfiguration Configuration { get; private set; } = null!;

        public H2GrainGage? Device { get; private set; }

        public virtual void ConfigureServices(PluginConfiguration pluginConfiguration, IServiceCollection serviceCollection)
        {
        }

        public async Task<IEnableable> CreatePlugin(PluginConfiguration configuration, IServiceProvider serviceProvider)
        {
            if (Device != null)
            {
                return Device;
            }

            Configuration = configuration;
            Device = await CreateDevice(configuration, serviceProvider).ConfigureAwait(false) ??
                     throw new InvalidOperationException($"{GetType().Name} made no device.");
            Device.ImageName = FindImage();
            return Device;
        }

        public virtual void RegisterServices(IPluginServiceRegistrar serviceRegistrar)
        {
        }

        public virtual async Task DestroyPlugin()
        {
            if (Device != null)
            {
                await Device.DisposeAsync().ConfigureAwait(false);
                Device = null;
            }
        }

        protected abstract Task<H2GrainGage?> CreateDevice(PluginConfiguration configuration, IServiceProvider serviceProvider);

        protected virtual string FindImage() => "H2";
    }
}
