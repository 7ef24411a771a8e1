/*
 * Runs an attachment device on a plot collector, reusing the VCG command set and hardware modules.
 * The constructor wires the VCG state events, modules, firmware installer, properties, script
 * header and settings. AttachToCollector then enables the device, refreshes and overrides
 * settings, and either enables twin mode or registers its own Weight data source. A cycle starts
 * from HandleEnterPress or, in twin mode, from PrePlotHook; both set IsProcessing and run
 * PerformCycle on a background task, which holds the evac lock while the plot script is
 * dispatched. The VCG plot-start and plot-complete events time the plot, record CycleTime, set
 * _plotCompleteEvent and clear IsProcessing, and PostPlotHook and CompletePlot wait on that event.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Reflection;
using CommunityToolkit.Mvvm.Messaging;
using ELBELIA.Alta;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.Plugin.H2.Generic.PlotCollector;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.DeviceProperties;
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;
using Unit = SELVEREN.Common.Units.Unit;

namespace ELBELIA.Devices.Plugin.H2.Generic.Attachment;

/// <summary>
/// Combines the VCGDevice base behaviour with the IPlotCollectorAttachment hooks. Most of the hooks
/// return at once, so the real coordination with a collector runs through PrePlotHook,
/// PostPlotHook, CompletePlot and HandleEnterPress.
/// </summary>
public sealed class H2GenericAttachmentDevice
    : VCGDevice, IPlotCollectorAttachment  // Inherits from VCG - but not really VCG - merely adopts much of the protocol
{
    #region Constructors
    /// <summary>
    /// The constructor order matters. VcgCommands must exist before its state events are hooked and
    /// before RegisterProperties, because RegisterProperties reads VcgCommands.SystemSettings.
    /// Settings are loaded from disk only after properties, the script header and both wait events
    /// are in place.
    /// </summary>
    public H2GenericAttachmentDevice(PluginConfiguration pluginConfiguration,
                                     string deviceRoot,
                                     INamedSerialPortProvider serialPortProvider,
                                     ITimerProvider timerProvider,
                                     IDeviceScriptRunner scriptRunner,
                                     ITemplateContext templateContext,
                                     ILoggerFactory loggerFactory) : base(pluginConfiguration.ConfigurationRoot, deviceRoot, serialPortProvider, timerProvider, scriptRunner, loggerFactory, DeviceName)
    {
        PluginConfiguration = pluginConfiguration;
        _templateContext = templateContext ?? throw new ArgumentNullException(nameof(templateContext));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        // Emulation is reported as unsupported, yet AttachToCollector still sets EnableEmulator
        // when the collector itself is emulated.
        SupportsEmulation = false;
        // The same 0x38 value is given again to the "DSP Module 2" hardware module below.
        VcgCommands = VcgDeviceCommands.CreateInstance(this, 0x38, _loggerFactory);
        // These four subscriptions drive the plot bookkeeping: plot start restarts _plotTimer and
        // creates _awaitPlotDataTask, and plot complete sets _plotCompleteEvent. Cycle complete
        // records the cycle time.
        VcgCommands.H2StateInfo.VCGPlotStart += OnVCGPlotStart;
        VcgCommands.H2StateInfo.VCGPlotComplete += OnVCGPlotComplete;
        VcgCommands.H2StateInfo.VCGCycleStart += OnVCGCycleStart;
        VcgCommands.H2StateInfo.VCGCycleComplete += OnVCGCycleComplete;

        // StartCollection sets both flags again before it enters harvest mode, so they hold for
        // every collection and not only for the first.
        VcgCommands.H2ControlCommands.MoistureDisable = true;
        VcgCommands.H2ControlCommands.TestWeightDisable = true;
        // Raised once the command set is configured and before any hardware module is added.
        RaiseCommandInitializationComplete(this, EventArgs.Empty);

        DiagnosticModule = new DiagnosticModule(this, _loggerFactory) { MoistureTypeOverride = MoistureSensorType.HighTemp };
        // Modules are added without events here; EnableDevice enables each of the three
        // explicitly, in the order they are added.
        AddModuleWithoutEvents(DiagnosticModule);

        DspTiltSettingsModule = new DspTiltSettingsModule(this, 0x3A, _loggerFactory);
        AddModuleWithoutEvents(DspTiltSettingsModule);

        DspModule = new VCGHardwareModule(this, "DSP Module 2", 0x38, _loggerFactory);
        AddModuleWithoutEvents(DspModule);

        // A single installer serves all modules, because GetFirmwareInstaller returns this
        // instance whatever module it is asked about.
        _vcgFirmwareInstaller = new VCGFirmwareInstaller(this, serialPortProvider, H2GrainGage.FirmwareVersionRequirement, _loggerFactory)
        {
            SupportActuatorModules = false
        };
        // The search path is relative to DeviceRoot and climbs two folders before descending into
        // the firmware folder.
        _vcgFirmwareInstaller.AddSearchPath(Path.Combine(DeviceRoot, @"..\..\Devices\H-SeriesGG\Firmware\v7"));

        RepetitiveWeightSupported = false;
        RegisterProperties();
        CollectionMode = CollectionMode.Plot;
        ConfigureScriptEngine();
        // Both events start unsignalled and are auto-reset, so each Set releases exactly one
        // waiter and then clears itself.
        _cycleScriptCompleteEvent = new AutoResetEvent(false);
        _plotCompleteEvent = new AutoResetEvent(false);

        // Settings are read here and again on every EnableDevice, so a file changed between
        // enables is picked up.
        LoadSettingsFromDisk();
        VcgCommands.WeightSensor.LoadCellCount.Advanced = false;

        // Runs last so that every actuator command created by VcgDeviceCommands gets the Generic
        // role.
        SetUpActuators();
    }
    #endregion

    #region Constants and Static Fields
    /// <summary>
    /// LoadScripts resolves each script name below with ScriptHelper.GetScriptPath. The helper is
    /// given the configuration Scripts folder first and the device Scripts folder second.
    /// </summary>
    private const string CollectionSetupFileName = "CollectionSetup.py";

    public const string DeviceName = "H2GenericAttachmentDevice";

    private const string DiagnosticsEnterScriptName = "DiagnosticsEnter.py";

    private const string DiagnosticsExitScriptName = "DiagnosticsExit.py";

    /// <summary>
    /// The glean and diagnostics scripts are optional. They are loaded only when a resolved path
    /// exists on disk, and their validation results are not reported.
    /// </summary>
    private const string GleanStartScriptName = "GleanStart.py";

    private const string GleanStopScriptName = "GleanStop.py";

    private const string InitializationScriptFileName = "Initialization.py";

    /// <summary>
    /// Loaded as the plot cycle script for observer 1 only, which matches TotalObservers being 1.
    /// </summary>
    private const string PlotScriptName = "Plot.py";

    public const string ScriptsFolderName = "Scripts";

    private const string TareScriptName = "Tare.py";

    /// <summary>
    /// HandleError returns a null message for this error code instead of passing it to the base
    /// handler.
    /// </summary>
    private const int SuppressedVcgError = 516;
    #endregion

    #region Fields
    /// <summary>
    /// Set in OnPlotCompleted and awaited by PerformCycle for up to 10 seconds before the evac lock
    /// is released.
    /// </summary>
    private readonly AutoResetEvent _cycleScriptCompleteEvent;

    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Set by PlotComplete. In normal mode it is awaited by PostPlotHook, and in twin mode by
    /// CompletePlot on observer 1.
    /// </summary>
    private readonly AutoResetEvent _plotCompleteEvent;

    /// <summary>
    /// Reset in StartCollection, restarted at every VCG plot start, and stopped on plot complete
    /// and in StopCollection, so its elapsed time is the duration of the last plot.
    /// </summary>
    private readonly Stopwatch _plotTimer = new Stopwatch();

    private readonly ITemplateContext _templateContext;

    private readonly VCGFirmwareInstaller _vcgFirmwareInstaller;

    private readonly string GenericDeviceSettingsFilename = "H2GenericAttachmentSettings.xml";

    /// <summary>
    /// Created at each VCG plot start. OnVCGPlotComplete waits on it when plot data has not yet
    /// arrived.
    /// </summary>
    private Task _awaitPlotDataTask;

    /// <summary>
    /// True only when AttachToCollector built its own command processor for a non-VCG IHmCanModule
    /// parent. Only in that case does DeviceEnable call Enable on it, and only then do
    /// DisableDevice and DetachFromCollector dispose of it.
    /// </summary>
    private bool _createdCommandProcessor;

    private string _defaultScriptsPath;

    /// <summary>
    /// True only while PerformCycle holds the evac lock. EvacLockMessageConfirmation copies it into
    /// the confirmation's Handled flag.
    /// </summary>
    private bool _evacLockEnabled;

    /// <summary>
    /// Set by ValidateFirmwareVersions. While it is true the command processor survives disable and
    /// detach, and EnableDevice turns on SkipSettingsRefresh.
    /// </summary>
    private bool _firmwareUpdateRequired;

    /// <summary>
    /// When it is non-null, GetCanPort returns this parent's CAN port instead of opening its own.
    /// </summary>
    private IHmCanModule _parentDevice;

    /// <summary>
    /// Set after the user accepts switching the device type. ValidateModulesAndGrainGageType reads
    /// it to decide whether enabling should stop.
    /// </summary>
    private bool _updatedGrainGageType;
    #endregion

    #region Public Properties
    /// <summary>
    /// Set at the start of AttachToCollector and cleared at the end of DetachFromCollector; the
    /// twin-mode checks throughout the class depend on it.
    /// </summary>
    public IPlotCollector AttachedParent { get; private set; }

    /// <summary>
    /// A delay in milliseconds from 0 to 20000 in steps of 1000. It is applied only before cycles
    /// started by HandleEnterPress, not in twin mode.
    /// </summary>
    public DeviceSetting<int> CycleStartDelay { get; set; }

    public override string ImagePath => "GenericAttachment";

    public override bool IsManualCycleAllowed => false;

    /// <summary>
    /// Goes true when a cycle is dispatched and false only in PlotComplete, after
    /// _plotCompleteEvent has been set.
    /// </summary>
    public bool IsProcessing { get; private set; }

    public override string ModuleName => "Generic Attachment";

    public override string Name => Resource.H2GenericAttachment_DeviceDisplayName;

    public DataPosition DataPosition { get; set; }

    public IdentifierConfiguration Identifiers { get; set; } = default!;

    public PluginConfiguration PluginConfiguration { get; }

    public string ScriptsPath { get; private set; }

    public override string SettingsFilepath => Path.Combine(SettingsRoot, GenericDeviceSettingsFilename);

    public override bool SupportsCountdown => false;

    public override string TempSettingsFilepath => Path.Combine(SettingsRoot, GenericDeviceSettingsFilename + ".sdw");

    /// <summary>
    /// With one observer, the plot branch of Cycle queues exactly one plot script.
    /// </summary>
    public override int TotalObservers { get; } = 1;

    /// <summary>
    /// Registered as a system setting in RegisterProperties. It is hidden again when the device
    /// attaches to a collector that is not an IH2GenericPlotCollectorDevice.
    /// </summary>
    public DeviceProperty<bool> TwinModeEnabled { get; private set; }

    /// <summary>
    /// Read once, at construction, from the first AssemblyFileVersionAttribute on the executing
    /// assembly.
    /// </summary>
    public override string Version { get; } = ((AssemblyFileVersionAttribute[])Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false))[0].Version!;
    #endregion

    #region Plot Collector Attachment Methods
    /// <summary>
    /// Sequence: record the parent, choose a command processor and the emulator state, enable the
    /// device, refresh and override settings, subscribe to evac and collection events, then set up
    /// twin mode or the Weight data source. A failed enable returns early, before the event
    /// subscriptions.
    /// </summary>
    public async Task AttachToCollector(IPlotCollector collector)
    {
        Logger.LogInformation("Attaching to plot collector");
        // Set first because GetCanPort and the twin-mode checks read the parent during the enable
        // that follows.
        AttachedParent = collector;

        //This is a hack to support HSG GGs 160809 machines. Currently, the plot collectors are the panel and VCGDevice. The wireless bridge is the parent device.
        if (collector is IHmCanModule parentDevice)
        {
            // Kept so that GetCanPort can route traffic over this parent's port.
            _parentDevice = parentDevice;
            if (parentDevice is VCGDevice vcgDevice)
            {
                // A VCGDevice parent shares its own processor, and this class never enables or
                // disposes of that one.
                CommandProcessor = vcgDevice.GetVCGCommandProcessor();
            }
            else
            {
                // A parent that is not a VCGDevice gets a new processor, which this device then
                // owns.
                CommandProcessor = GetVCGCommandProcessor();
                _createdCommandProcessor = true; //This needs to he handled on a disable to prevent the device command processors from being stamped on when we disable.
            }
        }

        // Subscribed before the emulator check, so emulated attachments also receive tare-check
        // events. DetachFromCollector removes the handler unconditionally.
        VcgCommands.H2StateInfo.TareCheckComplete += WhenTareCheckCompletes;

        // The emulator state is inherited from the collector: an emulated collector forces
        // emulator mode here.
        if (collector.EnableEmulator)
        {
            Logger.LogWarning("Since the attached device is emulated, the generic attachment will connect in emulator mode");
            EnableEmulator = true;
        }

        // In emulator mode nothing is enabled, and the evac, collection-enabled and twin-mode
        // setup below are also skipped.
        if (EnableEmulator)
        {
            return;
        }

        // DeviceEnable returns false when module validation stops the enable or when the command
        // processor is absent or not enabled.
        if (!await DeviceEnable().ConfigureAwait(false))
        {
            Logger.LogError("Enabling delay device failed.");
            return;
        }

        // The collector could have a new settings file, so refresh settings
        if (SkipSettingsRefresh)
        {
            Logger.LogInformation("Skipping settings refresh.");
        }
        else
        {
            Logger.LogDebug("Refreshing settings.");
            await RefreshSettings().ConfigureAwait(false);
        }

        // Runs after the refresh so that the evacuation-delay floor applies to the refreshed
        // values and the result is saved.
        await OverrideSettings().ConfigureAwait(false);
        await InvalidateShadowSettings().ConfigureAwait(false);

        VcgCommands.H2StateInfo.EvacConfirmationRequested += EvacLockMessageConfirmation;
        collector.CollectionEnabledChanged += WhenAttachedParentCollectionEnableChanged;

        // Only a generic plot collector can take part in twin mode.
        if (AttachedParent is IH2GenericPlotCollectorDevice genericParent)
        {
            // Re-registers the setting in case an earlier attach to another kind of collector
            // unregistered it.
            if (!HasSetting(TwinModeEnabled))
            {
                TwinModeEnabled.AsSetting(VCGPropertyGroups.SystemSettings);
            }

            if (TwinModeEnabled.Value)
            {
                EnableTwinMode(genericParent);
            }
            else
            {
                DisableTwinMode(genericParent);
            }
        }
        else
        {
            // Any other collector gets the Weight data source directly, and twin mode is hidden
            // and forced off, bypassing any lockout.
            if (!HasDataSource(Weight))
            {
                RegisterDataSource(Weight);
            }

            UnregisterSetting(TwinModeEnabled);
            await TwinModeEnabled.TrySetValueAsync(false, overrideLockout: true).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reverses AttachToCollector. Passing null only skips the collection-event unsubscription.
    /// </summary>
    public async Task DetachFromCollector(IPlotCollector collector)
    {
        if (collector is not null)
        {
            collector.CollectionEnabledChanged -= WhenAttachedParentCollectionEnableChanged;
        }

        VcgCommands.H2StateInfo.EvacConfirmationRequested -= EvacLockMessageConfirmation;
        VcgCommands.H2StateInfo.TareCheckComplete -= WhenTareCheckCompletes;

        // A processor is kept while a firmware update is pending, so the installer can still reach
        // the modules.
        if (_createdCommandProcessor && !_firmwareUpdateRequired)
        {
            _createdCommandProcessor = false;
            if (CommandProcessor is not null)
            {
                await CommandProcessor.DisposeAsync();
            }
            CommandProcessor = null;
        }

        // DisableTwinMode re-registers Weight, and the next line removes it again. After detach,
        // Weight is never a data source, whichever path ran.
        if (AttachedParent is IH2GenericPlotCollectorDevice genericParent)
        {
            DisableTwinMode(genericParent);
        }

        UnregisterDataSource(Weight);

        AttachedParent = null;
        _parentDevice = null;
    }

    public Task CompleteCycle(int observer, int cycle, int completedCycles, bool flush)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Acts only in twin mode with a generic parent on observer 1. It switches the parent to the
    /// second observer, waits for this device's plot, and hands the parent this device's cycle and
    /// plot weight.
    /// </summary>
    public async Task CompletePlot(int observer, int currentCycle, int completedCycles)
    {
        if (TwinModeEnabled.Value && AttachedParent is IH2GenericPlotCollectorDevice genericParent && genericParent.CurrentObserver == 1)
        {
            // Since we are using the attached parent to trigger the cycle, we can only start our second observer
            // when the current cycle is complete, so we have to block.

            await genericParent.StartSecondObserverCycle().ConfigureAwait(false); //Switching the valves

            // IsProcessing is cleared in PlotComplete right after _plotCompleteEvent is set, so a
            // false value means the event is already set for this plot. It is then reset, so that
            // the next plot's wait does not return on it.
            if (IsProcessing)
            {
                Logger.LogInformation("Parent finished processing before attachment did. Waiting for attachment.");

                // Blocks the calling thread with no timeout until PlotComplete sets the event.
                _plotCompleteEvent.WaitOne();

                Logger.LogInformation("Finished waiting for attachment.");
            }
            else
            {
                Logger.LogInformation("Attachment already finished processing before parent did. No need to wait for attachment here.");
                // Without this reset, the signal left over from this plot would release the next
                // plot's wait at once.
                _plotCompleteEvent.Reset();
            }

            Logger.LogInformation("Passing attachment cycle weight to parent plot collector");
            // The values are read for this device's CurrentObserver, not for the parent's
            // observer.
            var cycleWeightValue = GrainMeasurementAggregator.GetValue(Weight, CurrentObserver, GrainGageDataType.Cycle);
            genericParent.AddSecondObserverWeightCycleData(cycleWeightValue);

            Logger.LogInformation("Passing attachment plot weight to parent plot collector");
            var plotWeightValue = GrainMeasurementAggregator.GetValue(Weight, CurrentObserver, GrainGageDataType.Plot);
            genericParent.AddSecondObserverWeightPlotData(plotWeightValue);

            await genericParent.CompleteSecondObserverCycle().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Starts one cycle per press, but only outside twin mode and glean mode. A press that arrives
    /// while a cycle is processing waits for it to finish.
    /// </summary>
    public async Task HandleEnterPress()
    {
        // The attached parent cannot indicate when the node has processed and the cycle is compete,
        // so the generic attachment has to block on that data by waiting for it to finish processing
        // before it passes on the next cycle initiation command
        if (TwinModeEnabled.Value)
        {
            return;
        }

        if (IsGleanModeActive)
        {
            Logger.LogWarning("Ignoring enter press on generic attachment because glean mode is active");
            return;
        }

        bool ignoreNotificationSent = false;
        // Polls every 200 ms until PlotComplete clears IsProcessing. The toast is shown only once
        // per press, however long the wait lasts.
        while (IsProcessing)
        {
            if (!ignoreNotificationSent)
            {
                ToastNotificationPost.Send("Generic attachment currently processing, so this cycle request will continue after the current cycle completes.", "Cycle Request Postponed", NotificationSeverity.Informational);
                ignoreNotificationSent = true;
            }

            await Task.Delay(200).ConfigureAwait(false);
        }

        // A press after the wait is still dropped when collection is disabled or a cycle is
        // already running.
        if (CollectionEnabled && !IsCycling)
        {
            // IsProcessing is set before Task.Run, so a second enter press waits in the loop above
            // for this cycle instead of starting one beside it.
            IsProcessing = true;

            // The delay runs inside the background task, so HandleEnterPress returns without
            // waiting for the delay or the cycle.
            async Task TaskAction()
            {
                if (CycleStartDelay.Value > 0)
                {
                    Logger.LogError("Awaiting cycle start delay {0}", CycleStartDelay.Value);
                    await Task.Delay(CycleStartDelay.Value).ConfigureAwait(false);
                }

                await PerformCycle().ConfigureAwait(false);
            }

            // Exceptions from the background cycle are passed to Logger rather than to the caller.
            Task.Run(TaskAction).SafeFireAndForget(Logger);
        }
    }

    public Task PostCycleHook(int observer, int cycle, int completedCycles, bool flush)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// In normal mode the returned task completes when PlotComplete signals the event, and consumes
    /// that signal. Twin mode and glean mode return at once, because CompletePlot handles the
    /// waiting in twin mode.
    /// </summary>
    public Task PostPlotHook(int observer, int currentCycle, int completedCycles)
    {
        if (TwinModeEnabled.Value || IsGleanModeActive) return Task.CompletedTask;
        return _plotCompleteEvent.WaitOneAsync(CancellationToken.None);
    }

    public Task PostScriptHook(int observer, CycleScriptType scriptType, DeviceScriptStatus scriptStatus, int errorCode, Exception exception)
    {
        //No logic required
        return Task.CompletedTask;
    }

    public Task PreCycleHook(int observer, int cycle, int completedCycles, bool flush)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clears this observer's aggregated data before each plot. In twin mode it also starts the
    /// cycle, because no enter press drives it there.
    /// </summary>
    public Task PrePlotHook(int observer, int currentCycle, int cyclesCompleted)
    {
        // This clears the aggregation for the observer number the collector passes in.
        GrainMeasurementAggregator.Reset(observer);

        // The attached parent cannot indicate when the node has processed and the cycle is complete,
        // so the generic attachment has to block on that data by waiting for it to finish processing
        // before it passes on the next cycle initiation command
        if (TwinModeEnabled.Value)
        {
            // For Twin mode, our attachment is always running this cycle method
            // Observer is linked to valve, so we only need to trigger on the first observer plot
            if (AttachedParent is IH2GenericPlotCollectorDevice parent && parent.CurrentObserver == 1)
            {

                // Started only for observer 1. The second observer's plot is run by CompletePlot
                // through the parent instead of by a second cycle here.
                Task.Run(
                    async () =>
                    {
                        IsProcessing = true;

                        await PerformCycle()
                            .ConfigureAwait(false);
                    }
                ).SafeFireAndForget(Logger);
            }
        }

        return Task.CompletedTask;
    }

    public Task PreScriptHook(int observer, CycleScriptType scriptType)
    {
        return Task.CompletedTask;
    }

    public override bool CanCollectInMode(CollectionMode collectionMode) => true;

    /// <summary>
    /// Example: an error equal to SuppressedVcgError yields a task whose result is null; any other
    /// error goes to the base handler.
    /// </summary>
    public override Task<string> HandleError(VcgErrors error)
    {
        if ((int)error == SuppressedVcgError)
        {
            return Task.FromResult<string>(null!);
        }

        return base.HandleError(error);
    }

    /// <summary>
    /// Uses the device's Tare script when one is loaded, otherwise the TareAll command. Script
    /// failures are rethrown as ScriptException.
    /// </summary>
    public override async Task Tare()
    {
        Logger.LogInformation("Performing Tare");

        // The Tare script is the one LoadScripts found, which can come from either Scripts folder.
        if (ScriptRunner.HasDeviceScript(DeviceScriptType.Tare))
        {
            Logger.LogDebug("Performing tare from script.");
            try
            {
                await RunDeviceScript(DeviceScriptType.Tare).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                throw new ScriptException(e.Message, e);
            }
        }
        else
        {
            Logger.LogDebug("Performing tare all command.");
            await VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.TareAll).ConfigureAwait(false);
        }

        // Reached only when the tare step did not throw, so listeners never see a tare event for a
        // failed tare.
        await RaiseTared().ConfigureAwait(false);
        Logger.LogDebug("Completed tare");
    }
    #endregion

    #region Event Handlers
    /// <summary>
    /// Marks evac confirmation requests as handled while a cycle holds the evac lock, and leaves
    /// them unhandled otherwise.
    /// </summary>
    private void EvacLockMessageConfirmation(object sender, Tpdo1Command.ConfirmEventArgs e)
    {
        e.Handled = _evacLockEnabled;
    }

    /// <summary>
    /// In twin mode the attachment's weight reaches the parent only through CompletePlot, so Weight
    /// is removed as a data source here.
    /// </summary>
    private void EnableTwinMode(IH2GenericPlotCollectorDevice genericParent)
    {
        genericParent.EnableTwinMode();
        UnregisterDataSource(Weight);
    }

    /// <summary>
    /// The check avoids registering Weight twice when twin mode is already off.
    /// </summary>
    private void DisableTwinMode(IH2GenericPlotCollectorDevice genericParent)
    {
        if (!HasDataSource(Weight))
        {
            RegisterDataSource(Weight);
        }

        genericParent.DisableTwinMode();
    }

    /// <summary>
    ///     Starts or stops collection when the attached parent's collection enabled state changes
    /// </summary>
    private async void WhenAttachedParentCollectionEnableChanged(object sender, CollectionEnabledChangedArgs e)
    {
        // The handler is async void, so its work is passed to e.HandleAsync and the event source
        // can track the start or stop.
        if (e.NewValue)
        {
            Logger.LogDebug("Collection Enabled. StartCollection");
            await e.HandleAsync(async () => await StartCollection()).ConfigureAwait(false);
        }
        else
        {
            Logger.LogDebug("Collection Disabled. StopCollection");
            await e.HandleAsync(async () => await StopCollection()).ConfigureAwait(false);
        }
    }

    private void WhenTareCheckCompletes(object sender, EventArgs e)
    {
        OnTareCheckComplete();
    }

    /// <summary>
    /// Prefixes trait names with the attachment prefix so that this device's values stay distinct
    /// from the parent's. Example: a data source named X becomes the prefix, a space, then X.
    /// Events that are already handled are left alone.
    /// </summary>
    private void WhenCustomizeTrait(object sender, DevicePropertyTraitCustomizationEventArgs e)
    {
        if (e.Handled)
        {
            return;
        }

        // Data sources are matched before their dependencies, and the first match ends the search;
        // CycleTime, for example, is matched as a dependency of Weight.
        foreach (IDeviceProperty dataSource in DataSources)
        {
            if (dataSource.Equals(e.DeviceProperty))
            {
                e.Handled = true;
                e.DisplayName = string.Concat(Resource.H2GenericAttachment_TraitPrefix, " ", dataSource.DisplayName);
                e.Name = string.Concat(Resource.H2GenericAttachment_TraitPrefix, " ", dataSource.Name);
                Logger.LogDebug("Translating '{0}' to '{1}'", dataSource.Name, e.Name);
                return;
            }

            // Dependencies come from calls such as AsDependency in RegisterProperties.
            if (dataSource.Dependencies is not null)
            {
                foreach (var dependency in dataSource.Dependencies)
                {
                    if (dependency.Equals(e.DeviceProperty))
                    {
                        e.Handled = true;
                        e.DisplayName = string.Concat(Resource.H2GenericAttachment_TraitPrefix, " ", dependency.DisplayName);
                        e.Name = string.Concat(Resource.H2GenericAttachment_TraitPrefix, " ", dependency.Name);
                        Logger.LogDebug("Translating datasource dependency '{0}' to '{1}'", dependency.Name, e.Name);
                        return;
                    }
                }
            }
        }
    }
    #endregion

    #region Non-Public Methods
    /// <summary>
    /// Adds imports and variables to the script runner's header, making the VCG types reachable
    /// from scripts. One H2Control instance is bound to h2, actuate and tare.
    /// </summary>
    private void ConfigureScriptEngine()
    {
        ScriptRunner.LoadAssembly(typeof(VCGDevice).Assembly);
        ScriptRunner.Header.Add("from sys import exit");
        ScriptRunner.Header.Add("from scriptutil import *");
        ScriptRunner.Header.Add("from vcg import *");
        ScriptRunner.Header.Add("h2 = H2Control.Get(device,logger, \"H2GenericAttachmentDevice\")");
        ScriptRunner.Header.Add("actuate = h2");
        ScriptRunner.Header.Add("tare = h2");
    }

    /// <summary>
    /// Enables the device through an existing command processor or as a native device, then
    /// validates modules and initializes it. The finally block always clears IsEnabling and
    /// restores the heartbeat timeout.
    /// </summary>
    private async Task<bool> DeviceEnable()
    {
        try
        {
            // The cached firmware versions are cleared first so that validation reads fresh ones
            // from the modules.
            foreach (var module in GetHardwareModules().Cast<VCGHardwareModule>())
            {
                module.FirmwareInfo.InvalidateVersion();
            }

            IsEnabling = true;

            var sw = Stopwatch.StartNew();
            Logger.LogInformation("Enabling {0} - {1}", Name, GrainGageType);
            VcgCommands.Heartbeat.SuppressHeartbeatTimeout = true;

            // A shared processor from a VCG parent is only given this device's commands. It is
            // enabled only when this device created it.
            if (CommandProcessor is not null)
            {
                Logger.LogDebug("Activating commands through existing Command Processor.");
                CommandProcessor.ActivateCommands(CommandRegistry);
                if (_createdCommandProcessor)
                {//This needs to be handled here to stop us enabling & polling the device command processors when we're connected through a gateway.
                    await CommandProcessor.Enable().ConfigureAwait(false);
                }
            }
            else
            {
                // This calls the VCGDevice implementation directly, not this class's EnableDevice
                // override.
                Logger.LogDebug("Activating as a native device.");
                await base.EnableDevice().ConfigureAwait(false);
            }

            if (SkipModuleValidation)
            {
                Logger.LogWarning("Skipping module validation");
            }
            else
            {
                if (!await ValidateModulesAndGrainGageType().ConfigureAwait(false))
                {
                    return false;
                }
            }

            Logger.LogDebug("Initializing as {0}", GrainGageType);
            await Initialize().ConfigureAwait(false);

            Logger.LogInformation("Enabled {0} in {1} ms", Name, sw.ElapsedMilliseconds);
            // Returns false when there is no command processor, even after initialization
            // succeeded.
            return CommandProcessor?.IsEnabled ?? false;
        }
        finally
        {
            IsEnabling = false;
            VcgCommands.Heartbeat.SuppressHeartbeatTimeout = false;
        }
    }

    /// <summary>
    /// Exits harvest mode if collecting, resets every registered command and removes actuator
    /// modules while heartbeat timeouts are suppressed. It then disposes of or clears the command
    /// processor unless a firmware update is pending.
    /// </summary>
    protected override async Task DisableDevice()
    {
        Logger.LogInformation("Disabling {0}", DisplayName);
        _templateContext.CustomizeTrait -= WhenCustomizeTrait;

        // Suppressed only around the exit and reset steps. It is restored before the processor is
        // disposed of.
        VcgCommands.Heartbeat.SuppressHeartbeatTimeout = true;

        if (CollectionEnabled)
        {
            Logger.LogDebug("Disabling collection mode");
            await VcgCommands.H2ControlCommands.ExitHarvestMode().ConfigureAwait(false);
        }

        foreach (var command in CommandRegistry)
        {
            command.Reset();
        }

        await RemoveActuatorModules();

        VcgCommands.Heartbeat.SuppressHeartbeatTimeout = false;

        if (_createdCommandProcessor && !_firmwareUpdateRequired && CommandProcessor is not null) //This needs to be handled here to stop us enabling & polling the device command processors when we're connected through a gateway
        {
            await CommandProcessor.DisposeAsync();
        }

        // A shared processor is set to null without being disposed of, because its parent owns it.
        if (!_firmwareUpdateRequired)
        {
            CommandProcessor = null;
        }
    }

    /// <summary>
    /// Leaving diagnostics also leaves glean mode, and this runs before the base diagnostics exit.
    /// </summary>
    protected override async Task DisableDiagnosticsCore()
    {
        VcgCommands.H2ControlCommands.DiagnosticsDisable = true;
        if (IsGleanModeActive)
        {
            Logger.LogInformation("Exiting glean upon exting diagnostics");
            await ExitGlean().ConfigureAwait(false);
        }
        await base.DisableDiagnosticsCore().ConfigureAwait(false);
    }

    /// <summary>
    /// Reloads settings and scripts on every enable and reports each failed required script through
    /// NotifyResults.
    /// </summary>
    protected override async Task<bool> EnableDevice()
    {
        LoadSettingsFromDisk();
        NotifyResults(LoadScripts());

        if (_firmwareUpdateRequired)
        {
            SkipSettingsRefresh = true;
        }

        // The modules are enabled one after another, in the order the constructor added them.
        await DiagnosticModule.Enable();
        await DspTiltSettingsModule.Enable();
        await DspModule.Enable();

        // DisableDevice removes this handler, so it is attached only while the device is enabled.
        _templateContext.CustomizeTrait += WhenCustomizeTrait;
        return true;
    }

    protected override Task EnableDiagnosticsCore()
    {
        VcgCommands.H2ControlCommands.DiagnosticsDisable = false;
        return base.EnableDiagnosticsCore();
    }

    /// <summary>
    /// Always false, so the base class never advances cycles on its own; this device's cycles come
    /// from PerformCycle.
    /// </summary>
    protected override bool CanProceed(int observer, int currentCycle, int cycleCount, bool flush) => false;

    /// <summary>
    /// Returns an empty type name; the grain gage type is checked in
    /// ValidateModulesAndGrainGageType instead.
    /// </summary>
    protected override Task<string> ConfigureGrainGageType() => Task.FromResult(string.Empty);

    /// <summary>
    /// When attached to an IHmCanModule parent, all CAN traffic uses the parent's port and portName
    /// is ignored.
    /// </summary>
    protected override ICanPort GetCanPort(string portName = null!)
    {
        //This is a hack to allow the generic attachment to work over the HSG GGs 160809 machine com channel
        if (_parentDevice is not null)
        {
            return _parentDevice.CanPort;
        }

        return base.GetCanPort(portName);
    }

    /// <summary>
    /// The module argument is ignored; see the constructor.
    /// </summary>
    protected override Firmware.FirmwareInstaller GetFirmwareInstaller(IVCGModule module)
    {
        return _vcgFirmwareInstaller;
    }

    protected override Task NotifyCountdownTimerStarted(CollectionMode collectionMode)
    {
        Logger.LogDebug("Countdown timer started called.");
        return Task.CompletedTask;
    }

    protected override Task OnCountdownTimerExpired(CollectionMode collectionMode)
    {
        Logger.LogDebug("Countdown timer expired called.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The base completion runs first. Setting the event then releases the wait in PerformCycle,
    /// which removes the evac lock.
    /// </summary>
    protected override async Task OnPlotCompleted(int observer, int currentCycle)
    {
        await base.OnPlotCompleted(observer, currentCycle).ConfigureAwait(false);
        _cycleScriptCompleteEvent.Set();
    }

    /// <summary>
    /// Raises the evacuation delay to a floor and then always saves the settings.
    /// </summary>
    protected override async Task OverrideSettings()
    {
        //This is here because the glean GG coerces devices we wish to enable as generic attachments.
        //These gleans are really really fast, so we want to increase the lockout.
        //Also, We need to set this if we plan to talk with the gateway, because it's internal buffers are small and fill VERY quickly.
        await base.OverrideSettings().ConfigureAwait(false);
        // The floor is the larger of 100 and the validator minimum. Example: a value of 50 with a
        // minimum of 20 becomes 100. A value of 80 with a minimum of 150 becomes 150. A value of
        // 120 is left alone even when the minimum is 150, because the outer check fails.
        if (VcgCommands.WeightSensor.EvacuationDelay.Value < 100)
        {
            var evacuationDelayValidator = VcgCommands.WeightSensor.EvacuationDelay.Validator as NumericPropertyValueValidator;
            var min = Math.Max(100, evacuationDelayValidator?.MinimumValue ?? 100);
            if (VcgCommands.WeightSensor.EvacuationDelay.Value < min)
            {
                await VcgCommands.WeightSensor.EvacuationDelay.SetValueAsync(min)
                                 .ConfigureAwait(false);
            }
        }

        // We have observed the Email Source Address property being different between the
        // machine settings the controller stored and the machine settings we read from the
        // device / file without actually changing it, causing a settings file mismatch.
        // Simply saving the settings resolves that mismatch.
        await SaveSettings().ConfigureAwait(false);
    }

    /// <summary>
    /// In emulator mode the base setup for collection is skipped entirely.
    /// </summary>
    protected override Task SetupForCollectCore()
    {
        Logger.LogDebug("Setup For collect called.");
        if (EnableEmulator)
        {
            Logger.LogWarning("Skipping setup for collect in emulator mode");
            return Task.CompletedTask;
        }
        return base.SetupForCollectCore();
    }

    /// <summary>
    /// Requires an operational node, clears the aggregated data, and enters harvest mode with the
    /// matching gateway mode.
    /// </summary>
    protected override async Task StartCollection(CollectionMode collectionMode)
    {
        if (VcgCommands.Heartbeat.NodeState != NodeState.Operational)
        {
            throw new InvalidOperationException("Node state must be operation before entering Harvest");
        }

        _plotTimer.Reset();
        Logger.LogInformation("Starting collection on {0}", Name);

        // Only a warning: collection still starts in Weight mode when streaming is off.
        if (VcgCommands.WeightSensor.RealTimeStreamingRate.Value <= 0 && collectionMode == CollectionMode.Weight)
        {
            RaiseWarningOccurred(new WarningEventArgs("Real time streaming is disabled so weight tripping will be disabled."));
        }

        ResetDataAggregation();

        VcgCommands.H2ControlCommands.MoistureDisable = true;
        VcgCommands.H2ControlCommands.TestWeightDisable = true;

        try
        {
            // Plot mode maps to the gateway's Plot mode, and every other mode maps to Cycle. Send
            // failures are logged and rethrown as DeviceCommandException.
            await VcgCommands.H2ControlCommands
                             .Send(Rpdo1Command.Commands.EnterHarvestMode, collectionMode == CollectionMode.Plot ? GatewayCollectionMode.Plot : GatewayCollectionMode.Cycle)
                             .ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to start collection");
            throw new DeviceCommandException("Failed to start collection", e);
        }
    }

    /// <summary>
    /// If ExitHarvest throws, the timer keeps running and CurrentPlot keeps its value.
    /// </summary>
    protected override async Task StopCollection(CollectionMode collectionMode)
    {
        Logger.LogInformation("Exiting collection mode {0}", collectionMode);

        await VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.ExitHarvest).ConfigureAwait(false);
        _plotTimer.Stop();
        // Reset so that the next PerformCycle numbers its plot from 1.
        CurrentPlot = 0;
    }

    /// <summary>
    /// Checks every installer. A required update sets _firmwareUpdateRequired and fails the enable
    /// with DeviceEnableException; a clean pass clears the flag.
    /// </summary>
    protected override async Task ValidateFirmwareVersions()
    {
        try
        {
            foreach (var firmwareInstaller in FirmwareInstallers)
            {
                // Each call receives an empty module list and the value 2000.
                await firmwareInstaller.ValidateFirmwareVersionRequirement(ImmutableList<IDeviceModule>.Empty, 2000).ConfigureAwait(false);
            }

            _firmwareUpdateRequired = false;
        }
        catch (FirmwareUpdateRequiredException e)
        {
            Logger.LogWarning(e.Message);
            _firmwareUpdateRequired = true;
            throw new DeviceEnableException(e.Message, e);
        }
    }

    /// <summary>
    /// In Plot mode it queues the plot script for each observer and waits for all of them. In
    /// Weight mode it triggers a data capture unless a flush is pending. Glean mode ignores the
    /// request.
    /// </summary>
    protected override async Task Cycle(CollectionMode collectionMode)
    {
        if (IsGleanModeActive)
        {
            Logger.LogWarning("Glean mode is active. Cycle request will be ignored on generic attachment");
            return;
        }

        Logger.LogInformation("Cycle requested");

        switch (collectionMode)
        {
            case CollectionMode.Plot:
            {
                // Only successfully queued scripts are awaited; an observer whose script failed to
                // queue gets a direct TriggerDataCapture instead.
                List<QueuedScriptExecution> scriptExecutionTasks = [];

                for (var valveNumber = 1; valveNumber <= TotalObservers; valveNumber++)
                {
                    var (valid, executionTask) = QueueScript(CycleScriptType.Plot, valveNumber);

                    if (valid)
                    {
                        scriptExecutionTasks.Add(executionTask);
                        Logger.LogInformation("Queued plot script for observer {0}.", valveNumber);
                    }
                    else
                    {
                        // Falls back to a direct data capture. A failure of that fallback is
                        // logged and does not stop the loop.
                        Logger.LogError("Failed to queue plot script for observer {0}.", valveNumber);

                        try
                        {
                            await VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.TriggerDataCapture).ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            Logger.LogError(e, "Failed to request cycle");
                        }
                    }
                }

                //This blocking call forces the attached to wait for all the plot scripts to be done executing.
                await QueuedScriptExecution.WhenAll(scriptExecutionTasks.ToArray());

                break;
            }
            case CollectionMode.Weight:
            {
                // The capture is sent only when no flush is pending, and send failures are logged,
                // not thrown.
                if (!VcgCommands.H2StateInfo.FlushPending)
                {
                    try
                    {
                        await VcgCommands.H2ControlCommands.Send(Rpdo1Command.Commands.TriggerDataCapture).ConfigureAwait(false);
                        break;
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(e, "Failed to request cycle");
                        break;
                    }
                }

                Logger.LogWarning("Flush was already pending previously when flush requested.");
                break;
            }
        }
    }

    /// <summary>
    /// Runs InitializeVCG unless the device is configured to skip initialization.
    /// </summary>
    private Task Initialize()
    {
        if (!SkipInitialization)
        {
            return InitializeVCG();
        }

        Logger.LogWarning("Skipping initialization");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sequence per cycle: advance the plot number, lock evac, dispatch the cycle, wait for the
    /// cycle script, then unlock. The unlock also runs when the cycle or the wait throws, so a
    /// failed cycle does not leave evac locked.
    /// </summary>
    private async Task PerformCycle()
    {
        // Incremented before locking and not rolled back when the cycle fails, so a failed cycle
        // still uses up a plot number.
        CurrentPlot += 1;

        // Lock the evac
        // There is no way to calculate remaining time to disable evac lock, so we will manually disable when cycle is complete
        _evacLockEnabled = true;
        Logger.LogDebug("Locking evac");
        // Locked before the cycle is dispatched, so evac confirmations are treated as handled for
        // the whole cycle.
        await VcgCommands.H2ControlCommands.Lock(CycleLock.EvacLock).ConfigureAwait(false);

        try
        {
            await Cycle().ConfigureAwait(false);

            // The cycle script may finish very quickly, because it is only the dispatcher for the two observer
            // plot scripts

            Logger.LogDebug("Awaiting cycle script completion");
            // OnPlotCompleted sets this event. The wait is bounded at 10 seconds.
            await _cycleScriptCompleteEvent
                  .WaitOneAsync(
                       TimeSpan.FromSeconds(10),
                       CancellationToken.None
                   )
                  .ConfigureAwait(false);
        }
        finally
        {
            Logger.LogDebug("Removing evac lock");
            // Unlocks on the device first and only then clears the flag that
            // EvacLockMessageConfirmation reads.
            await VcgCommands.H2ControlCommands.Lock(CycleLock.None).ConfigureAwait(false);

            _evacLockEnabled = false;
        }
    }

    /// <summary>
    /// Re-reads the grain gage type from the device so that GrainGageType is current for
    /// validation. Read errors are only logged.
    /// </summary>
    private async Task ReadGrainGageTypeSdo()
    {
        //This is all part of the hack to support HSG GG's 160809 machines. This code ensures the panel reports the grain gage type to the vpp as a Generic Attachment.
        try
        {
            await VcgCommands.SystemSettings.Read(SystemSettings.GrainGageType)
                             .ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Unable to coerce module to generic attachment device");
        }
    }

    /// <summary>
    /// Registers Weight, CycleTime, CycleStartDelay and TwinModeEnabled, hides the isolation gate
    /// mode setting, and shows auto-tare as a non-advanced setting.
    /// </summary>
    private void RegisterProperties()
    {
        RegisterProperty(Weight);

        // CycleTime holds milliseconds from 0 up to int.MaxValue. OnVCGCycleComplete and
        // PlotComplete feed it into the aggregator.
        CycleTime = RegisterProperty(ComponentContainer.CreateProperty<int>(
            "CycleTime",
            new DevicePropertyMetadata("CycleTime"),
            new DevicePropertyValueMetadata(
                new NumericPropertyValueValidator(0, int.MaxValue),
                new NumericValueFormatter(),
                new DevicePropertyUnits(Unit.Milliseconds))
        ));

        // Making it a dependency of Weight lets WhenCustomizeTrait prefix its name as well.
        CycleTime.AsDependency(Weight);

        CycleStartDelay = RegisterSetting<int>(
            "CycleStartDelay",
            Resource.H2GenericAttachment_CycleStartDelaySettingName,
            Resource.H2GenericAttachment_CycleStartDelaySettingDescription,
            VCGPropertyGroups.SystemSettings,
            valueValidator: new NumericPropertyValueValidator(0, 20000) { IncrementSize = 1000 },
            valueFormatter: new NumericValueFormatter(),
            units: new DevicePropertyUnits(Unit.Milliseconds)
        );

        // ValueReceived below lets twin mode follow the setting's value while attached.
        TwinModeEnabled = RegisterProperty(ComponentContainer.CreateProperty<bool>(
                                               "TwinModeEnabled",
                                               new DevicePropertyMetadata(Resource.H2GenericAttachment_TwinModeSettingName, Resource.H2GenericAttachment_TwinModeSettingDescription),
                                               new DevicePropertyValueMetadata(new YesNoBooleanFormatter())
                                           )
                                          )
                                     .AsSetting(VCGPropertyGroups.SystemSettings);
        TwinModeEnabled.ValueReceived += TwinModeEnabledOnValueReceived;
        UnregisterSetting(VcgCommands.SystemSettings.IsolationGateMode);
        VcgCommands.SystemSettings.AutoTareWeightEnabled.Advanced = false;
    }

    /// <summary>
    /// Shows a blocking warning with Yes and No. Yes runs UpdateGrainGageTypeForGeneric, No does
    /// nothing, and the second await waits on the returned notification.
    /// </summary>
    private async Task RequestUserSwitchDevice()
    {
        var notification = await BlockingUserNotification.ShowWarning(
                                                             Resource.H2Generic_PromptToChangeToGeneric,
                                                             Resource.H2Generic_InvalidGrainGageType,
                                                             NotificationAction.ForAction(UpdateGrainGageTypeForGeneric, Resource.Yes),
                                                             NotificationAction.NoOp(Resource.No)
                                                         )
                                                         .ConfigureAwait(false);
        await notification;
    }

    /// <summary>
    /// Gives every actuator command the Generic role. UpdateGrainGageTypeForGeneric later restores
    /// their default names.
    /// </summary>
    private void SetUpActuators()
    {
        //Ensure that the generic attachment is the only actuator module.
        foreach (var actuatorCommand in VcgCommands.ActuatorCommands.Commands)
        {
            actuatorCommand.ChangeActuatorRole(ActuatorRole.Generic);
        }
    }

    /// <summary>
    /// Ignored unless a generic plot collector is attached; otherwise it mirrors the new setting
    /// into twin mode.
    /// </summary>
    private void TwinModeEnabledOnValueReceived(object sender, DevicePropertyValueReceivedEventArgs e)
    {
        if (AttachedParent is not IH2GenericPlotCollectorDevice genericParent)
        {
            return;
        }

        if (TwinModeEnabled.Value)
        {
            Logger.LogInformation("Enabling Twin mode");
            EnableTwinMode(genericParent);
        }
        else
        {
            Logger.LogInformation("Disabling Twin mode");
            DisableTwinMode(genericParent);
        }
    }

    /// <summary>
    /// Sets the device's grain gage type to GenericAttachment and stores it, then deletes the temp
    /// settings file. The flag is set only after all of that has finished.
    /// </summary>
    private async Task UpdateGrainGageTypeForGeneric()
    {
        await Task.Run(async () =>
        {
            // Default actuator names are restored before the type changes.
            foreach (var actuatorCommand in VcgCommands.ActuatorCommands.Commands)
            {
                actuatorCommand.RestoreDefaultActuatorName();
            }

            await VcgCommands.SystemSettings.GrainGageType.SetValueAsync(GrainGageType.GenericAttachment).ConfigureAwait(false);
            try
            {
                // A failed store is only logged. The temp file is still deleted and the flag is
                // still set.
                await VcgCommands.SystemSettings.GrainGageType.StorePropertyValue()
                                 .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Unable to coerce module to generic attachment device");
            }

            // File.Delete does nothing when the file is absent.
            File.Delete(TempSettingsFilepath);
        });

        _updatedGrainGageType = true;
    }

    /// <summary>
    /// Returns true when enabling should continue. A Twin or Triple VCG parent warns and then
    /// disables this device. A device already of the GenericAttachment type passes. Any other type
    /// asks the user to switch, and enabling stops only when the switch was made.
    /// </summary>
    private async Task<bool> ValidateModulesAndGrainGageType()
    {
        await ValidateModules().ConfigureAwait(false);

        Logger.LogDebug("Refreshing settings system type setting");
        await ReadGrainGageTypeSdo().ConfigureAwait(false);

        // The parent's type is checked before this device's own type, so an incompatible parent
        // wins even over a correct attachment type.
        if (AttachedParent is VCGDevice { VcgCommands.SystemSettings.GrainGageType.Value: GrainGageType.Twin or GrainGageType.Triple })
        {
            await UserNotification.ShowWarning(
                                          Resource.H2GenericAttachment_IncompatibleGrainGageTypeMessage,
                                          Resource.H2GenericAttachment_IncompatibleGrainGageType,
                                          NotificationAction.NoOp(Resource.Close))
                                      .ConfigureAwait(false);

            // Waits 250 ms before calling Disable(true).
            await Task.Delay(250)
                      .ConfigureAwait(false);
            await Disable(true).ConfigureAwait(false);
            Logger.LogDebug("Disabling generic attachment device because GrainGage is a Twin or Triple");
        }
        else if (GrainGageType == GrainGageType.GenericAttachment)
        {
            return true;
        }
        else
        {
            await RequestUserSwitchDevice().ConfigureAwait(false);
            // When the user declines, the flag stays false and enabling continues with the current
            // type.
            if (!_updatedGrainGageType)
            {
                return true;
            }
        }

        // These two lines repeat what the finally block in DeviceEnable also does.
        IsEnabling = false;
        VcgCommands.Heartbeat.SuppressHeartbeatTimeout = false;

        return false;
    }

    /// <summary>
    /// Resolves and loads each script, collecting a validation item for every required script that
    /// did not validate.
    /// </summary>
    private List<ScriptValidationItem> LoadScripts()
    {
        // Default scripts live under DeviceRoot; ScriptsPath is under ConfigurationRoot.
        _defaultScriptsPath = Path.Combine(DeviceRoot, ScriptsFolderName);
        ScriptsPath = Path.Combine(ConfigurationRoot, ScriptsFolderName);

        var scriptHelper = new ScriptHelper(new ScriptFilesValidator(), _loggerFactory.CreateLogger<ScriptHelper>());
        List<ScriptValidationItem> scriptValidations = [];
        ScriptValidationResult validationResult = default;

        // Each required script is loaded with whatever path the helper returns, and a failed
        // result is recorded against ScriptsPath.
        ScriptRunner.LoadCycleScriptFromFile(CycleScriptType.Plot, 1, scriptHelper.GetScriptPath(PlotScriptName, ScriptsPath, _defaultScriptsPath, false, out validationResult));
        if (validationResult is not ScriptValidationResult.Success)
        {
            scriptValidations.Add(new(PlotScriptName, ScriptsPath, validationResult));
        }

        ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.Initialization, scriptHelper.GetScriptPath(InitializationScriptFileName, ScriptsPath, _defaultScriptsPath, false, out validationResult));
        if (validationResult is not ScriptValidationResult.Success)
        {
            scriptValidations.Add(new(InitializationScriptFileName, ScriptsPath, validationResult));
        }

        ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.CollectionSetup, scriptHelper.GetScriptPath(CollectionSetupFileName, ScriptsPath, _defaultScriptsPath, false, out validationResult));
        if (validationResult is not ScriptValidationResult.Success)
        {
            scriptValidations.Add(new(CollectionSetupFileName, ScriptsPath, validationResult));
        }

        ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.Tare, scriptHelper.GetScriptPath(TareScriptName, ScriptsPath, _defaultScriptsPath, false, out validationResult));
        if (validationResult is not ScriptValidationResult.Success)
        {
            scriptValidations.Add(new(TareScriptName, ScriptsPath, validationResult));
        }

        // The optional results are written into one shared variable and never read.
        ScriptValidationResult optionalValidationResult = default;
        var startGleanScriptPath = scriptHelper.GetScriptPath(GleanStartScriptName, ScriptsPath, _defaultScriptsPath, false, out optionalValidationResult);
        var stopGleanScriptPath = scriptHelper.GetScriptPath(GleanStopScriptName, ScriptsPath, _defaultScriptsPath, false, out optionalValidationResult);

        // The glean and diagnostics scripts below load only when a path was resolved and the file
        // exists; otherwise they are just logged at debug level.
        if (startGleanScriptPath is not null && File.Exists(startGleanScriptPath))
        {
            ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.StartGlean, startGleanScriptPath);
        }
        else
        {
            Logger.LogDebug("No start glean script found for {0}", DisplayName);
        }

        if (stopGleanScriptPath is not null && File.Exists(stopGleanScriptPath))
        {
            ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.StopGlean, stopGleanScriptPath);
        }
        else
        {
            Logger.LogDebug("No stop glean script found for {0}", DisplayName);
        }

        var diagnosticsEnterScriptPath = scriptHelper.GetScriptPath(DiagnosticsEnterScriptName, ScriptsPath, _defaultScriptsPath, false, out optionalValidationResult);
        var diagnosticsExitScriptPath = scriptHelper.GetScriptPath(DiagnosticsExitScriptName, ScriptsPath, _defaultScriptsPath, false, out optionalValidationResult);

        if (diagnosticsEnterScriptPath is not null && File.Exists(diagnosticsEnterScriptPath))
        {
            ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.DiagnosticsEnter, diagnosticsEnterScriptPath);
        }
        else
        {
            Logger.LogDebug("No diagnostics enter script found for {0}", DisplayName);
        }

        if (diagnosticsExitScriptPath is not null && File.Exists(diagnosticsExitScriptPath))
        {
            ScriptRunner.LoadDeviceScriptFromFile(DeviceScriptType.DiagnosticsExit, diagnosticsExitScriptPath);
        }
        else
        {
            Logger.LogDebug("No diagnostics exit script found for {0}", DisplayName);
        }

        return scriptValidations;
    }

    /// <summary>
    /// Records the cycle time, measured by CycleTimer, against the observer that the VCG event
    /// names.
    /// </summary>
    private void OnVCGCycleComplete(object sender, VCGCycleEventArgs e)
    {
        GrainMeasurementAggregator.AddCycleData(CycleTime, CurrentCycle, e.Observer, Convert.ToInt32(CycleTimer.Elapsed.TotalMilliseconds));
    }

    private void OnVCGCycleStart(object sender, VCGCycleEventArgs e)
    {
        Logger.LogInformation("{0} Starting cycle {1} on observer {2} plot {3} flush: {4}", Name, CurrentCycle, e.Observer, CurrentPlot, e.IsFlush);
    }

    /// <summary>
    /// Finishes the plot at once when plot data has arrived or no wait task exists. Otherwise it
    /// waits for the data first, and finishes the plot even if that wait throws.
    /// </summary>
    private async void OnVCGPlotComplete(object sender, VCGCycleEventArgs e)
    {
        int observer = e.Observer;

        // A missing task means no plot start was seen; the plot still completes so that waiters
        // are not left blocked.
        if (_awaitPlotDataTask is null)
        {
            Logger.LogError("{0} Plot data task did not exist when plot completed", Name);
            PlotComplete();
        }
        else if (_awaitPlotDataTask.IsCompleted)
        {
            // Plot data has already arrived.
            PlotComplete();
        }
        else
        {
            // Plot data is still outstanding, so completion is deferred until it arrives.
            Logger.LogWarning("{0} Waiting for plot data to be received but VCG plot has completed.", Name);
            await e.HandleAsync(async () =>
            {
                try
                {
                    await _awaitPlotDataTask;
                }
                finally
                {
                    PlotComplete();
                }
            }).ConfigureAwait(false);
        }

        return;

        // The order matters: the timer stops, the plot time is recorded and the event is set
        // before IsProcessing clears, so HandleEnterPress never starts a new cycle before waiters
        // are released.
        void PlotComplete()
        {
            _plotTimer.Stop();
            Logger.LogInformation("{0} Plot completed on cycle {1} observer: {2} after {3} ms", Name, CurrentCycle, observer, _plotTimer.ElapsedMilliseconds);
            // The plot time is recorded against CurrentObserver and the aggregator's current plot,
            // while the log line uses the event's observer.
            GrainMeasurementAggregator.AddPlotData(CycleTime, GrainMeasurementAggregator.CurrentPlot, CurrentObserver, Convert.ToInt32(_plotTimer.Elapsed.TotalMilliseconds));
            IsFlush = false;

            // Releases PostPlotHook or CompletePlot.
            _plotCompleteEvent.Set();

            // Clearing this ends the wait loop in HandleEnterPress and selects the branch in
            // CompletePlot.
            IsProcessing = false;
        }
    }

    /// <summary>
    /// Starts timing the plot, clears the observer's aggregated data, and begins waiting for the
    /// plot data.
    /// </summary>
    private void OnVCGPlotStart(object sender, VCGCycleEventArgs e)
    {
        int observer = e.Observer;
        _plotTimer.Restart();
        GrainMeasurementAggregator.Reset(observer);
        Logger.LogDebug("{0} VCG plot {1} cycle: {2} observer: {3}", Name, CurrentPlot, CurrentCycle, observer);
        // The task waits for Plot-type data for the current plot; OnVCGPlotComplete later checks
        // whether it has completed.
        _awaitPlotDataTask = AwaitDataReceived(GrainGageDataType.Plot, CurrentPlot, 1, CurrentPlot, CurrentVCGCycle);
    }
    #endregion
}
