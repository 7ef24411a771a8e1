#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using SELVEREN.Common.Units;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;
using static ELBELIA.Devices.DeviceProperties.ReservedPropertyGroupings;
using static ELBELIA.Devices.DeviceProperties.DevicePropertySyncMode;

namespace ELBELIA.Devices.Plugin.H2.Generic.PlotCollector
{
    using Properties = ELBELIA.Devices.Properties.Resource;

    public sealed class H2GenericPlotCollectorDevice
        : H2GrainGage, IH2GenericPlotCollectorDevice
    {
        /// <summary>
        /// The name of the DeviceScriptType.CalibrationSample script file.
        /// This value is "CalibrationSample.py".
        /// </summary>
        private const string CalibrationSampleScriptName = "CalibrationSample.py";
        /// <summary>
        /// The name of the DeviceScriptType.Calibration script file.
        /// This value is "Calibration.py".
        /// </summary>
        private const string CalibrationScriptName = "Calibration.py";
        /// <summary>
        /// The name of the DeviceScriptType.CollectionSetup script file.
        /// This value is "CollectionSetup.py".
        /// </summary>
        private const string CollectionSetupFileName = "CollectionSetup.py";
        /// <summary>
        /// The name of this device.
        /// </summary>
        public const string DeviceName = "H2GenericPlotCollectorDevice";
        /// <summary>
        /// The name of the DeviceScriptType.DiagnosticsEnter script file.
        /// This value is "DiagnosticsEnter.py".
        /// </summary>
        private const string DiagnosticsEnterScriptName = "DiagnosticsEnter.py";
        /// <summary>
        /// The name of the DeviceScriptType.DiagnosticsExit script file.
        /// This value is "DiagnosticsExit.py".
        /// </summary>
        private const string DiagnosticsExitScriptName = "DiagnosticsExit.py";
        /// <summary>
        /// The filename of the settings file that is saved onto the device to store setting between power sessions.
        /// This value is "H2GenericPlotCollectorSettings.xml".
        /// See also: <seealso cref="SettingsFilepath"/>
        /// </summary>
        private const string GenericDeviceSettingsFilename = "H2GenericPlotCollectorSettings.xml";
        /// <summary>
        /// The name of the DeviceScriptType.GleanStart script file.
        /// This value is "GleanStart.py".
        /// </summary>
        private const string GleanStartScriptName = "GleanStart.py";
        /// <summary>
        /// The name of the DeviceScriptType.GleanStop script file.
        /// This value is "GleanStop.py".
        /// </summary>
        private const string GleanStopScriptName = "GleanStop.py";
        /// <summary>
        /// The name of the DeviceScriptType.Initialization script file.
        /// This value is "Initialization.py".
        /// </summary>
        private const string InitializationScriptFileName = "Initialization.py";
        /// <summary>
        /// Maximum allowed value for the sub sample weight tare warning threshold setting.
        /// </summary>
        private const float MaxTestWeightTareCheckValue = 12.7f;
        /// <summary>
        /// The name of the DeviceScriptType.Plot script file.
        /// This value is "Plot.py".
        /// </summary>
        private const string PlotScriptName = "Plot.py";
        /// <summary>
        /// The initial value for <see cref="TotalObservers"/>
        /// </summary>
        private int _totalObservers = 1;
        /// <summary>
        /// The name of the DeviceScriptType.Tare script file.
        /// This value is "Tare.py".
        /// </summary>
        private const string TareScriptName = "Tare.py";
        /// <summary>
        /// The folder holding the default scripts shipped with the device.
        /// </summary>
        private string? _defaultScriptsPath;

        /// <summary>
        /// Initializes a new instance of the H2GenericPlotCollectorDevice class.
        /// </summary>
        /// <param name="configurationRoot"><see cref="Component.ConfigurationRoot"/></param>
        /// <param name="deviceRoot"><see cref="Component.DeviceRoot"/></param>
        /// <param name="serialPortProvider"><see cref="ELBELIA.Devices.VCG.VCGDevice.SerialPortProvider"/></param>
        /// <param name="timerProvider"><see cref="ELBELIA.Devices.Component.TimerProvider"/></param>
        /// <param name="scriptRunner"><see cref="ELBELIA.Devices.Component.ScriptRunner"/></param>
        /// <param name="loggerFactory"><see cref="Component.LoggerFactory"/></param>
        public H2GenericPlotCollectorDevice(string configurationRoot, string deviceRoot, INamedSerialPortProvider serialPortProvider,
            ITimerProvider timerProvider, IDeviceScriptRunner scriptRunner, ILoggerFactory loggerFactory)
            : base(configurationRoot, deviceRoot, DeviceName, serialPortProvider, timerProvider, scriptRunner, loggerFactory)
        {
            // No DSP TILT Module for H2 Generic
            RemoveModule(DspTiltSettingsModule);
            RegisterProperties();
            VcgCommands.H2PlotData.ChamberWeight.ValueReceived += ChamberWeightOnValueReceived;
            SubSampleWeightEnabled.ValueReceived += SubSampleWeightEnabledOnValueReceived;
            Enabled += OnEnabled;
        }

        /// <summary>
        /// Gets the cycle queuing mode of this device, which accepts multiple queued cycles.
        /// </summary>
        /// <seealso cref="CycleQueuingMode.SingleCycle"/>
        /// <seealso cref="CycleQueuingMode.MultipleCycles"/>
        public override CycleQueuingMode CycleQueuingMode => CycleQueuingMode.MultipleCycles;
        /// <summary>
        /// Returns true if the sub sample weight sensor is enabled, false if it is not.
        /// </summary>
        /// <remarks>
        /// <see cref="SubSampleWeightEnabled"/>
        /// </remarks>
        public bool IsSubSampleWeightEnabled => SubSampleWeightEnabled?.Value ?? false;

        /// <summary>
        /// Gets the module name for this device, to differentiate between different device modules for the same device type.
        /// </summary>
        /// <remarks>
        /// This should be overridden by each device in order to provide a unique name. The value should not change after the device has been instantiated.
        /// The module name should be permanent, as it is used to map device modules when importing external data such as from a DMS.
        /// </remarks>
        public override string ModuleName => "Generic Harvest";

        /// <summary>
        /// Gets the device name.
        /// </summary>
        public override string Name => Properties.H2Generic_DeviceDisplayName;

        /// <summary>
        /// The fully qualified filepath of the device's permanent settings settings file with extension.
        /// </summary>
        /// <remarks>
        /// <see cref="GenericDeviceSettingsFilename"/>
        /// </remarks>
        public override string SettingsFilepath => Path.Combine(SettingsRoot, GenericDeviceSettingsFilename);
        /// <summary>
        /// Aggregated Sub Sample Weight value.
        /// </summary>
        public DeviceProperty SubSampleWeight { get; private set; } = null!;

        /// <summary>
        /// Aliased Sub Sample Weight Diagnostic value.
        /// </summary>
        public DeviceProperty SubSampleWeightDiagnostic { get; private set; } = null!;

        /// <summary>
        /// Sub Sample Weight enabled indicator.
        /// </summary>
        public DeviceProperty<bool> SubSampleWeightEnabled { get; private set; } = null!;
        /// <summary>
        /// Sub Sample Weight Tare Warning Threshold value.
        /// </summary>
        public DeviceProperty SubSampleWeightTareWarningThreshold { get; private set; } = null!;
        /// <summary>
        /// The fully qualified filepath of the device's settings file that should be treated as temporary and ephemeral with extension.
        /// </summary>
        /// <remarks>
        /// <see cref="GenericDeviceSettingsFilename"/>
        /// </remarks>
        public override string TempSettingsFilepath => Path.Combine(SettingsRoot, GenericDeviceSettingsFilename + ".sdw");

        /// <summary>
        /// Test weight as sub sample weight.
        /// </summary>
        public DeviceProperty TestWeightToSubSampleWeight { get; private set; } = null!;

        /// <summary>
        /// Gets the test weight mode for the plot.
        /// </summary>
        public override TestWeightType TestWeightType => TestWeightType.EveryPlot;

        /// <summary>
        /// Gets the TotalObservers for the device.  
        /// </summary>
        public override int TotalObservers => _totalObservers;

        /// <summary>
        /// When twin mode is enabled, <see cref="TotalObservers"/> returns 2, which causes the VCGDevice to start and stop an observer twice as it starts and completes a cycle.
        /// </summary>
        public void EnableTwinMode() => _totalObservers = 2;

        /// <summary>
        /// When twin mode is disabled, <see cref="TotalObservers"/> returns 1, which allows the VCGDevice to run its standard plot workflow.
        /// </summary>
        public void DisableTwinMode() => _totalObservers = 1;

        /// <summary>
        /// Adds cycle weight data for the observer that is not running the cycle.
        /// </summary>
        /// <param name="weightData">The weight data to be added.</param>
        public void AddSecondObserverWeightCycleData(object weightData) => GrainMeasurementAggregator.AddCycleData(Weight, CurrentCycle, CurrentObserver, weightData);

        /// <summary>
        /// Adds plot weight data for the observer that is not running the cycle.
        /// </summary>
        /// <param name="weightData">The weight data to be added.</param>
        public void AddSecondObserverWeightPlotData(object weightData) => GrainMeasurementAggregator.AddPlotData(Weight, CurrentCycle, CurrentObserver, weightData);

        /// <summary>
        /// Starts a cycle for the observer that is not running the cycle.
        /// </summary>
        public async Task StartSecondObserverCycle()
        {
            // Observer 2 is set before the start notifications, so they and any data added in
            // between are attributed to the second observer. Moisture and sub sample weight are
            // switched off because the second observer supplies only weight data through the
            // AddSecondObserver methods.
            CurrentObserver = 2;
            MoistureDataSource.IsEnabled = false;
            SubSampleWeight.IsEnabled = false;
            await OnPlotStarted(CurrentObserver, CurrentCycle);
            await OnCycleStarted(CurrentObserver, CurrentCycle, true);
        }

        /// <summary>
        /// Completes a cycle for the observer that is not running the cycle.
        /// </summary>
        public async Task CompleteSecondObserverCycle()
        {
            // Data notifications go out before the cycle and plot completion, so listeners read
            // the collected data while the cycle is still open. The sensors are switched back on
            // only after completion, and they stay off if any awaited step throws. CurrentObserver
            // is not reset here.
            await NotifyCycleDataReceived(CurrentCycle);
            await NotifyPlotDataReceived();
            await OnCycleCompleted(CurrentObserver, CurrentCycle, true);
            await OnPlotCompleted(CurrentObserver, CurrentCycle);
            MoistureDataSource.IsEnabled = true;
            SubSampleWeight.IsEnabled = true;
        }

        /// <summary>
        /// Gets a value indicating whether this device supports a particular collection mode.
        /// </summary>
        /// <param name="collectionMode">
        ///     The collection mode to be checked.
        /// </param>
        /// 
        /// <returns>
        ///     True if this device supports the requested collection mode, false
        ///     otherwise.
        /// </returns>
        public override bool CanCollectInMode(CollectionMode collectionMode) => collectionMode == CollectionMode.Plot;

        /// <summary>
        /// Processes a calibration sample from a script when the device has a calibration sample script; otherwise the base behaviour is used.
        /// <para>
        /// The supplied arguments are made available to the running calibration sample script.
        /// </para>
        /// </summary>
        /// <param name="knownMoisture">
        /// The known moisture reference value. Null if not available.
        /// </param>
        /// <param name="knownTestWeight">
        /// The known test weight reference value. Null if not available.
        /// </param>
        /// <returns>
        /// A task that represents the completion of this operation.
        /// </returns>
        public override async Task ProcessCalibrationSample(double? knownMoisture, double? knownTestWeight)
        {
            if (!ScriptRunner.HasDeviceScript(DeviceScriptType.CalibrationSample))
            {
                await base.ProcessCalibrationSample(knownMoisture, knownTestWeight);
                return;
            }

            // The flag is raised before any data is reset or the script runs, so harvest cycles
            // started by the script are expected rather than treated as unsolicited. The finally
            // block clears it even when the script throws.
            Commands.H2StateInfo.ExternalHarvestCyclesExpected = true;
            ResetDataAggregation();
            Logger.LogDebug("Processing calibration sample from script.");
            try
            {
                // Null references are passed to the script as -1. Scripts must therefore treat -1
                // as "no reference value", and a real reference of -1 cannot be told apart from a
                // missing one.
                await RunDeviceScript(DeviceScriptType.CalibrationSample, new ScriptVariable(nameof(knownMoisture), knownMoisture ?? -1), new ScriptVariable(nameof(knownTestWeight), knownTestWeight ?? -1));
            }
            finally
            {
                Commands.H2StateInfo.ExternalHarvestCyclesExpected = false;
            }
        }

        /// <summary>
        /// Performs a calibration cycle from a script when the device has a calibration script; otherwise the base behaviour is used.
        /// </summary>
        /// <returns>
        /// A task that represents the completion of this operation.
        /// </returns>
        /// <exception cref="ScriptException">Thrown if an exception is encountered when executing the script.</exception>
        public override async Task RunCalibrationCycle()
        {
            if (!ScriptRunner.HasDeviceScript(DeviceScriptType.Calibration))
            {
                await base.RunCalibrationCycle();
                return;
            }
            Commands.H2StateInfo.ExternalHarvestCyclesExpected = true;
            ResetDataAggregation();
            Logger.LogDebug("Performing calibration from script.");
            // Any failure, including a ScriptException, is rewrapped as a ScriptException, so
            // callers see one exception type. The flag is still cleared.
            try { await RunDeviceScript(DeviceScriptType.Calibration); }
            catch (Exception ex) { throw new ScriptException(ex.Message, ex); }
            finally { Commands.H2StateInfo.ExternalHarvestCyclesExpected = false; }
        }
        /// <summary>
        /// Determines whether the device can proceed from the current state to the next state, given the provided parameters.
        /// </summary>
        /// <param name="observer">The current observer number.</param>
        /// <param name="currentCycle">The current cycle number.</param>
        /// <param name="cycleCount">The total number of cycles.</param>
        /// <param name="flush">Indicates whether a flush is required.</param>
        /// <returns>True if the device can proceed; otherwise, false.</returns>
        protected override bool CanProceed(int observer, int currentCycle, int cycleCount, bool flush) => false;

        /// <summary>
        /// Configures the scripting engine before the starting any scripts.
        /// </summary>
        protected override void ConfigureScriptEngine()
        {
            ScriptRunner.LoadAssembly(typeof(VCGDevice).Assembly);
            ScriptRunner.Header.Add("from sys import exit");
            ScriptRunner.Header.Add("from scriptutil import *");
            ScriptRunner.Header.Add("from vcg import *");
            // The header lines are prepended to every script, so scripts can rely on h2, actuate
            // and tare being the same control object.
            ScriptRunner.Header.Add("h2 = H2Control.Get(device,logger, \"H2GenericPlotCollectorDevice\")");
            ScriptRunner.Header.Add("actuate = h2");
            ScriptRunner.Header.Add("tare = h2");
        }

        /// <summary>
        /// Enables the device component.
        /// </summary>
        /// <returns><see langword="true"/> if the device was successfully enabled, <see langword="false"/> otherwise.</returns>
        protected override Task<bool> EnableDevice()
        {
            // Generic device specifics to ignore for communication validation
            IgnoreVcgError(VcgErrors.InvalidCoefficientZero);
            IgnoreVcgError(VcgErrors.InvalidCoefficientNotANumber);
            IgnoreVcgError(VcgErrors.InvalidCoefficientInfinity);
            IgnoreVcgError(VcgErrors.InvalidCoefficientNegativeInfinity);
            IgnoreVcgError(VcgErrors.InvalidCoefficientEdgeCase);
            IgnoreVcgError(VcgErrors.NotCalibrated);
            return base.EnableDevice();
        }

        /// <summary>
        /// Gets the display name of the device.
        /// </summary>
        protected override string GetDisplayName() => Properties.H2Generic_DeviceDisplayName;

        /// <summary>
        /// Loads all of the supported python scripts for this device.
        /// Any new scripts such as command extensions and processors must be added here to be recognized and validated.
        /// </summary>
        /// <returns>
        /// A list of validation issues with any of the loaded scripts. Returns a new empty list if validation passed for all scripts.
        /// </returns>
        protected override List<ScriptValidationItem> LoadScripts()
        {
            _defaultScriptsPath = Path.Combine(DeviceRoot, "Scripts");
            ScriptsPath = Path.Combine(ConfigurationRoot, "Scripts");

            // A null file list is passed to the validator as it stands. Each lookup receives the
            // configuration folder first and the shipped default folder second.
            var scriptHelper = new ScriptHelper(new ScriptFilesValidator((List<ScriptFileInfo>?)null), LoggerFactory.CreateLogger<ScriptHelper>());
            var validations = new List<ScriptValidationItem>();

            // Loading scripts
            ScriptValidationResult result;
            ScriptRunner.LoadCycleScriptFromFile(CycleScriptType.Plot, 1, scriptHelper.GetScriptPath(PlotScriptName, ScriptsPath, _defaultScriptsPath, false, out result));
            // Validation items record the configuration scripts folder even when the path came
            // from the defaults.
            if (result != ScriptValidationResult.None)
                validations.Add(new ScriptValidationItem(PlotScriptName, ScriptsPath, result));

            ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.Initialization, scriptHelper.GetScriptPath(InitializationScriptFileName, ScriptsPath, _defaultScriptsPath, false, out result));
            if (result != ScriptValidationResult.None)
                validations.Add(new ScriptValidationItem(InitializationScriptFileName, ScriptsPath, result));

            ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.CollectionSetup, scriptHelper.GetScriptPath(CollectionSetupFileName, ScriptsPath, _defaultScriptsPath, false, out result));
            if (result != ScriptValidationResult.None)
                validations.Add(new ScriptValidationItem(CollectionSetupFileName, ScriptsPath, result));

            ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.Calibration, scriptHelper.GetScriptPath(CalibrationScriptName, ScriptsPath, _defaultScriptsPath, false, out result));
            if (result != ScriptValidationResult.None)
                validations.Add(new ScriptValidationItem(CalibrationScriptName, ScriptsPath, result));

            ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.CalibrationSample, scriptHelper.GetScriptPath(CalibrationSampleScriptName, ScriptsPath, _defaultScriptsPath, false, out result));
            if (result != ScriptValidationResult.None)
                validations.Add(new ScriptValidationItem(CalibrationSampleScriptName, ScriptsPath, result));

            ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.Tare, scriptHelper.GetScriptPath(TareScriptName, ScriptsPath, _defaultScriptsPath, false, out result));
            if (result != ScriptValidationResult.None)
                validations.Add(new ScriptValidationItem(TareScriptName, ScriptsPath, result));

            var gleanStart = scriptHelper.GetScriptPath(GleanStartScriptName, ScriptsPath, _defaultScriptsPath, false, out result);
            var gleanStop = scriptHelper.GetScriptPath(GleanStopScriptName, ScriptsPath, _defaultScriptsPath, false, out result);
            // Glean and diagnostics scripts are optional. Only existing files are loaded, and
            // their validation results are not added to the returned list.
            if (gleanStart is not null and { Length: > 0 } && File.Exists(gleanStart))
                ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.GleanStart, gleanStart);
            else
                Logger.LogDebug("No start glean script found for {0}", this.DisplayName);
            if (gleanStop is not null and { Length: > 0 } && File.Exists(gleanStop))
                ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.GleanStop, gleanStop);
            else
                Logger.LogDebug("No stop glean script found for {0}", DisplayName);

            var diagnosticsEnterPath = scriptHelper.GetScriptPath(DiagnosticsEnterScriptName, ScriptsPath, _defaultScriptsPath, false, out result);
            var diagnosticsExitPath = scriptHelper.GetScriptPath(DiagnosticsExitScriptName, ScriptsPath, _defaultScriptsPath, false, out result);
            if (diagnosticsEnterPath is not null and { Length: > 0 } && File.Exists(diagnosticsEnterPath))
                ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.DiagnosticsEnter, diagnosticsEnterPath);
            else
                Logger.LogDebug("No diagnostics enter script found for {0}", DisplayName);
            if (diagnosticsExitPath is not null and { Length: > 0 } && File.Exists(diagnosticsExitPath))
                ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.DiagnosticsExit, diagnosticsExitPath);
            else
                Logger.LogDebug("No diagnostics exit script found for {0}", DisplayName);

            return validations;
        }

        /// <summary>
        /// Starts the specified collection mode asynchronously.
        /// </summary>
        /// <param name="collectionMode">The collection mode to start.</param>
        protected override async Task StartCollection(CollectionMode collectionMode)
        {
            await base.StartCollection(collectionMode);
            // These run after the base start, so the hardware disable flags reflect the sensor
            // states at the moment collection begins.
            Commands.H2ControlCommands.MoistureDisable = !Moisture.IsEnabled;
            Commands.H2ControlCommands.TestWeightDisable = !IsSubSampleWeightEnabled;
        }

        /// <summary>
        /// Gets the device property for the specified tare type.
        /// </summary>
        /// <param name="type">The tare type.</param>
        /// <returns>The device property for the specified tare type.</returns>
        internal override IDeviceProperty GetTareDeviceProperty(TareType type)
        {
            // If the sub sample weight sensor is enabled, map the test weight tare to the sub sample weight sensor.
            if (type == TareType.TestWeight && IsSubSampleWeightEnabled)
            {
                // Test weight tare is redirected to a property that shares the threshold's units
                // only while the sub sample weight sensor is on. Otherwise the base mapping
                // applies.
                return TestWeightToSubSampleWeight;
            }
            return base.GetTareDeviceProperty(type);
        }

        /// <summary>
        /// Event handler for handling the value received event of the ChamberWeight device property.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private void ChamberWeightOnValueReceived(object? sender, DevicePropertyValueReceivedEventArgs e)
        {
            SubSampleWeight.TrySetValue(e.Value);
            // With onlyRecordOnFirstObserver tied to IsFlush, a flush records its chamber weight
            // only for the first observer. The cast assumes the received value is a boxed double.
            GrainMeasurementAggregator.AddSubCycleData(SubSampleWeight, CurrentSubCycle, CurrentObserver, (double)e.Value, onlyRecordOnFirstObserver: IsFlush);
        }

        /// <summary>
        /// Disables the sub-sample weight sensor.
        /// </summary>
        /// <remarks>
        /// The method performs several tasks to disable the sub-sample weight sensor. It logs the disabling process and unregisters the device diagnostic for the sub-sample weight sensor,
        /// remove it from the grain measurement aggregator, unregisters the data source for the sub-sample weight sensor, resets the sort orders for the sub-sample weight sensor diagnostic
        /// and the load cell diagnostic.
        /// </remarks>
        private void DisableSubSampleWeight()
        {
            Logger.LogInformation("Disabling Sub Sample Weight");
            UnregisterDiagnostic(SubSampleWeightDiagnostic);
            GrainMeasurementAggregator.RemoveAggregatedProperty(SubSampleWeight);
            UnregisterDataSource(SubSampleWeight);
            // Clearing both sort orders undoes the ordering that EnableSubSampleWeight assigns.
            SubSampleWeightDiagnostic.SortOrder = null;
            VcgCommands.H2Diagnostics.Diagnostics.LoadCell3Voltage.SortOrder = null;
        }
        
        /// <summary>
        /// Enables the sub sample weight sensor and configures diagnostic options.
        /// </summary>
        private void EnableSubSampleWeight()
        {
            // The diagnostic registration is the guard against registering the aggregator entry
            // and data source twice when the setting is received more than once. Sort orders are
            // set on every call.
            if (!HasDiagnostic(SubSampleWeightDiagnostic))
            {
                Logger.LogInformation("Enabling Sub Sample Weight");
                SubSampleWeightDiagnostic.AsDiagnostic(WeightCategory);
                GrainMeasurementAggregator.AddAggregatedProperty(SubSampleWeight, AggregationMode.Median);
                SubSampleWeight.AsDataSource();
            }
            SubSampleWeightDiagnostic.SortOrder = 1;
            VcgCommands.H2Diagnostics.Diagnostics.LoadCell3Voltage.SortOrder = 2;
        }

        /// <summary>
        /// Ignores the specified VCG error by adding it to the list of ignored VCG errors.
        /// </summary>
        /// <param name="error">The VCG error to ignore.</param>
        private void IgnoreVcgError(VcgErrors error)
        {
            // The check keeps the list free of duplicates when enabling runs more than once.
            if (!IgnoredVcgErrors.Contains(error))
                IgnoredVcgErrors.Add(error);
        }

        /// <summary>
        /// Event handler for the device enabled event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void OnEnabled(object? sender, EnabledEventArgs e)
        {
            // Validation runs off the calling thread without being awaited, so enabling does not
            // block on the user prompt. Exceptions go to the logger.
            Task.Run(ValidateGrainGageType).SafeFireAndForget(Logger);
        }

        /// <summary>
        /// Registers the device properties for the H2 Generic Plot Collector.
        /// </summary>
        private void RegisterProperties()
        {
            // Hide unused properties
            VcgCommands.WeightSensor.LoadCellCount.Advanced = false;
            VcgCommands.H2Diagnostics.Diagnostics.QValuePW.Advanced = true;
            VcgCommands.SystemSettings.AutoTareWeightEnabled.Advanced = false;

            OverrideMetadata(VcgCommands.WeightSensor.LoadCell1Coefficient.Name, new DevicePropertyMetadata(VcgCommands.WeightSensor.LoadCell1Coefficient.DisplayName, Properties.H2Generic_LoadCell1CoefficientSettingDescription));
            OverrideMetadata(VcgCommands.WeightSensor.LoadCell2Coefficient.Name, new DevicePropertyMetadata(VcgCommands.WeightSensor.LoadCell2Coefficient.DisplayName, Properties.H2Generic_LoadCell2CoefficientSettingDescription));
            OverrideMetadata(VcgCommands.WeightSensor.LoadCell4Coefficient.Name, new DevicePropertyMetadata(VcgCommands.WeightSensor.LoadCell4Coefficient.DisplayName, Properties.H2Generic_LoadCell4CoefficientSettingDescription));

            // Both aliases use StayOff, so they start off until the enabled setting switches them
            // on.
            SubSampleWeightDiagnostic = RegisterAlias<double>(nameof(SubSampleWeightDiagnostic), new DevicePropertyMetadata(Properties.H2Generic_SubSampleWeightDataName), DiagnosticModule.ChamberWeight, StayOff);
            SubSampleWeight = RegisterAlias<double>(nameof(SubSampleWeight), new DevicePropertyMetadata(Properties.H2Generic_SubSampleWeightDataName), Commands.H2PlotData.ChamberWeight, StayOff);
            SubSampleWeightEnabled = RegisterProperty(ComponentContainer.CreateProperty<bool>(nameof(SubSampleWeightEnabled), new DevicePropertyMetadata(Properties.H2Generic_EnableSubSampleWeightSettingName, Properties.H2Generic_EnableSubSampleWeightSettingDescription), new DevicePropertyValueMetadata(new YesNoBooleanFormatter())))
                    .AsSetting(WeightSensorGrouping);

            // Kg/Hl to Kg, using the compensated chamber volume
            Func<object?, object?> kgPhlTOkg = kgPhl => Convert.ToDecimal(kgPhl, CultureInfo.InvariantCulture) * (decimal)Commands.TestWeightSensor.CompensatedChamberVolume.Value / 100_000m;
            // Kg to Kg/Hl, using the compensated chamber volume
            Func<object?, object?> kgTOkgPhl = kg => Convert.ToDecimal(kg, CultureInfo.InvariantCulture) * 100_000m / (decimal)Commands.TestWeightSensor.CompensatedChamberVolume.Value;
            // Kg/Hl to Lbs
            Func<object?, object?> KgphlToLbsBl = kgPhl => UnitConverter.ConvertValue(kgPhlTOkg(kgPhl), Unit.Kilograms, Unit.Pounds);
            // Lbs to Kg/Hl
            Func<object?, object?> LbsBlToKgPhl = lb => kgTOkgPhl(UnitConverter.ConvertValue(lb, Unit.Pounds, Unit.Kilograms));

            // Kilograms and pounds are registered again with converters from kg/hl, and kg/hl gets
            // the reverse converters. Unit.Register is process wide, so these volume-dependent
            // conversions reach every property that converts between these units, not only the
            // threshold.
            Unit.Register(Unit.Kilograms.ShortDisplay, Unit.Kilograms.LongDisplay, Unit.Kilograms.Name,
                UnitConverter.New(Unit.KilogramsPerHectoliter.Name, Unit.Kilograms.Name, kgPhlTOkg)
            );
            Unit.Register(Unit.Pounds.ShortDisplay, Unit.Pounds.LongDisplay, Unit.Pounds.Name,
                UnitConverter.New(Unit.KilogramsPerHectoliter.Name, Unit.Pounds.Name, KgphlToLbsBl)
            );
            // The kg/hl registration must carry both reverse converters. Without them, a threshold
            // entered in kilograms or pounds could not be turned back into the stored kg/hl value.
            Unit.Register(Unit.KilogramsPerHectoliter.ShortDisplay, Unit.KilogramsPerHectoliter.LongDisplay, Unit.KilogramsPerHectoliter.Name,
                UnitConverter.New(Unit.Kilograms.Name, Unit.KilogramsPerHectoliter.Name, kgTOkgPhl),
                UnitConverter.New(Unit.Pounds.Name, Unit.KilogramsPerHectoliter.Name, LbsBlToKgPhl)
            );

            // Alias and setting for the sub sample weight tare warning threshold
            SubSampleWeightTareWarningThreshold = RegisterAlias<double>(nameof(SubSampleWeightTareWarningThreshold)
                , new DevicePropertyMetadata(Properties.H2Generic_SubSampleWeightTareWarningSettingName, Properties.H2Generic_SubSampleWeightTareWarningSettingDescription),
                VcgCommands.TestWeightSensor.TestWeightTareWarningThreshold,
                OneWay,
                new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(0, MaxTestWeightTareCheckValue, 2),
                    new DecimalValueFormatter(2, 2, 2, 2),
                    new DevicePropertyUnits(Unit.KilogramsPerHectoliter, Unit.Kilograms, Unit.Pounds))
                ).AsSetting(WeightSensorGrouping);
            // This property shares the threshold's unit set, so it converts with the registered
            // kg/hl converters.
            TestWeightToSubSampleWeight = ComponentContainer.CreateProperty<double>(
                new DevicePropertyMetadata(Properties.H2Generic_SubSampleWeightDataName),
                    new DevicePropertyValueMetadata(GrainGageDataUnits.WeightDataSourceValidator, GrainGageDataUnits.WeightDataSourceFormatter, SubSampleWeightTareWarningThreshold.DevicePropertyUnits)
            );
        }

        /// <summary>
        /// Asynchronously requests the user to switch the device to a generic type, if a mismatch is detected.
        /// </summary>
        /// <remarks>
        /// This method displays a warning to the user if the grain gage type is not set to generic.
        /// <para>
        /// The <see cref="H2GenericPlotCollectorDevice"/> class requires the grain gage type to be set to generic in order to function properly.
        /// </para>
        /// </remarks>
        private async Task RequestUserSwitchDevice()
        {
            // The first await yields the notification task, and the second waits until the user
            // answers.
            var notification = await BlockingUserNotification.ShowWarning(Properties.H2Generic_PromptToChangeToGeneric, Properties.H2Generic_InvalidGrainGageType,
                NotificationAction.ForAction(UpdateGrainGageTypeForGeneric, Properties.Yes, true),
                NotificationAction.NoOp(Properties.No)
            );
            await notification;
        }

        /// <summary>
        /// Event handler for the value received event of the SubSampleWeightEnabled device property.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private void SubSampleWeightEnabledOnValueReceived(object? sender, DevicePropertyValueReceivedEventArgs e)
        {
            // The handler reads the property's current value rather than the event args. Every
            // received value toggles the registration to match.
            if (IsSubSampleWeightEnabled)
                EnableSubSampleWeight();
            else
                DisableSubSampleWeight();
        }

        /// <summary>
        /// Asynchronously updates the grain gage type for a generic device.
        /// </summary>
        /// <remarks>
        /// This method retrieves all command extensions of type <see cref="ActuatorCommands"/> from the collection and restores the default actuator name for each extension.
        /// It then sets the value of the grain gage type device property to GenericHarvest and stores the property value, in that order.
        /// If storing fails, an error message is logged. The temporary settings file is then deleted,
        /// and the temporary file will be recreated on startup.
        /// </remarks>
        private async Task UpdateGrainGageTypeForGeneric()
        {
            // Actuator names are restored before the gauge type is changed. The value is set
            // before it is stored, and a failed store is only logged. The temp settings file is
            // deleted whether or not the store succeeded.
            await Task.Run(async () =>
            {
                // Getting all the command extensions of type ActuatorCommands from the collection and restoring the default actuator name for each extension
                foreach (var actuatorExtension in VcgCommands.ActuatorCommands.Commands)
                    actuatorExtension.RestoreDefaultActuatorName();
                // Setting the value of the grain gage type device property to GenericHarvest and storing the property value, in that order
                await VcgCommands.SystemSettings.GrainGageType.SetValueAsync(GrainGageType.GenericHarvest).ConfigureAwait(false);
                try
                {
                    await VcgCommands.SystemSettings.GrainGageType.StorePropertyValue();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "unable to Coerce module to Generic device");
                }
                // deleting temp settings file, the temporary file will be recreated on startup
                File.Delete(TempSettingsFilepath);
            });
        }

        /// <summary>
        /// Validates the grain gage type and takes appropriate action based on the result.
        /// </summary>
        /// <returns>
        /// Returns a task representing the asynchronous operation.
        /// </returns>
        private Task ValidateGrainGageType()
        {
            // Any gauge type other than GenericHarvest triggers the prompt on every enable.
            if (GrainGageType != GrainGageType.GenericHarvest)
            {
                return RequestUserSwitchDevice();
            }

            return Task.CompletedTask;
        }
    }
}
