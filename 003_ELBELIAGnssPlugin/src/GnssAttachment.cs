/*
 * Turns a GNSS receiver into an attachment for a plot collector, supplying a position for each
 * cycle and each plot and shifting positions by configured offsets. The constructor builds a
 * GnssModule and a GnssPluginManager; most geometry and offset state lives in the manager, and
 * connection state lives in the module. While collecting, PreCycleHook stores one position per
 * observer in _rawCyclePositions, GetCycleValue reads it back, and PostPlotHook removes it.
 * Plot-level values come from a tracker that PlotPositionTracker picks lazily from CollectionType
 * and that is dropped whenever CollectionType changes. The static ApplyOffset overloads move a
 * point along and across its heading by length, width and observer offsets.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;
using DorneBex.Core;
using SELVEREN.Common.Core.IO;
using DorneBex.Core.Timers;
using SELVEREN.Common.Units;
using SELVEREN.Common.Core.Units;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;

using GARRINIX.Units;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ELBELIA.Alta.Storage.Map;

using ELBELIA.Gnss.Plugin.ViewModels;
using ELBELIA.Gnss.Plugin.ViewModels.SpatialField;
using SELVEREN.Common;

namespace ELBELIA.Gnss.Plugin;

/// <summary>
/// Acts as a device, a collector attachment, a key handler and a stacked-plot info source at once;
/// plot dimensions and offsets are mostly passed through to Manager.
/// </summary>
[Injectable(InjectAs.Singleton)]
[Injectable<IGnssAttachment>(InjectAs.ForwardSingleton)]
public class GnssAttachment : Device, IGnssAttachment, IPlotCollectorAttachment, ICollectionAware, IGnssPlugin,
    IStackedPlotInfoProvider, IKeyHandler
{
    protected internal const int DefaultCommunicationOverhead = 50;

    internal const string SettingsDirName = "Settings";
    /// <summary>
    /// File name handed to Manager.LoadSettings and Manager.StoreSettings; this class never opens
    /// the file itself.
    /// </summary>
    internal const string SettingsFileName = "GnssAttachmentSettings.json";

    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Keyed by observer. PreCycleHook adds a null entry and fills it when a position exists,
    /// GetCycleValue reads it, and PostPlotHook removes it. A null value means the cycle started
    /// but no position was captured.
    /// </summary>
    private readonly Dictionary<int, GnssPosition?> _rawCyclePositions = new();
    /// <summary>
    /// The assembly's informational version, logged at construction and returned by Version.
    /// </summary>
    private readonly string _version;
    /// <summary>
    /// True from RaiseDisabling until RaiseDeviceDisabled finishes; WhenGnssModuleDisables reads it
    /// to skip the disconnect toast during a requested disable.
    /// </summary>
    private bool _disabling;

    /// <summary>
    /// Filled on first read of DistanceTripper.
    /// </summary>
    private IDistanceTripper? _distanceTripper;

    /// <summary>
    /// Both trackers are built on first use and take AttachedParent as it is at that moment, so
    /// building them before AttachToCollector gives them no parent.
    /// </summary>
    private EnterPressPositionTracker? _enterPressPositionTracker;
    private PlotEventPositionTracker? _plotEventPositionTracker;

    /// <summary>
    /// Kept so DetachFromCollector and DisposeAsyncCore can unsubscribe from the same context they
    /// subscribed to.
    /// </summary>
    private ITemplateContext? _templateContext;
    /// <summary>
    /// Cached tracker chosen by the PlotPositionTracker getter; CleanupPlotTrackers sets it back to
    /// null so the next read chooses again.
    /// </summary>
    private PlotPositionTracker? _tracker;

    public GnssAttachment(PluginConfiguration configuration,
        IPreciseTimerProvider timerProvider,
        IServiceProvider serviceProvider, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _version = typeof(GnssAttachment).Assembly.GetInformationalVersion()!;

        Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        Services = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        // Every dependency is fetched with GetRequiredService, so a missing registration throws
        // here and no instance is created.
        GnssModule gnssModule = new GnssModule(serviceProvider.GetRequiredService<IGnssReceiverHost>(), serviceProvider,
            serviceProvider.GetRequiredService<ISocketProvider>(), timerProvider,
            serviceProvider.GetRequiredService<IAsyncDispatcher>(),
            serviceProvider.GetRequiredService<IViewFactory>(),
            serviceProvider.GetRequiredService<IViewModelLocator>(), _loggerFactory);

        GnssModule = gnssModule;
        AddModuleWithoutEvents(gnssModule);

        // Built after GnssModule because the manager takes the module and this attachment.
        Manager = new GnssPluginManager(configuration, GnssModule, this, _loggerFactory);
        AddModuleWithoutEvents(Manager);

        // Properties are registered before settings are loaded so that loading finds
        // CollectionType, TripOrigin and the other registered properties.
        RegisterProperties();

        LoadStoredSettings();

        Logger.LogInformation("Loaded GNSS Attachment {0}", _version);

        SupportsEmulation = true;

        // Created last, after the modules, properties and stored settings are in place.
        TripActionObserver = new AdditionalTripActionObserver(this, serviceProvider,
            loggerFactory.CreateLogger<AdditionalTripActionObserver>());
    }

    /// <summary>
    /// Reads come straight from the module; writes go through the module's property container by
    /// name.
    /// </summary>
    public int BaudRate
    {
        get => GnssModule.BaudRate;
        set => ((IComponentContainer)GnssModule).TrySetPropertyValue(BaudRatePropertyName, value, true);
    }

    public static string BaudRatePropertyName => nameof(BaudRate);

    /// <summary>
    /// The name checked in RaiseDevicePropertyChanged to detect a collection type change.
    /// </summary>
    public string CollectionTypePropertyName => GetPropertyName(() => CollectionType);

    /// <summary>
    /// Reports the live tracker state; the registered IsTracking property value is kept in step by
    /// WhenPlotPositionTrackerStarts.
    /// </summary>
    public bool IsTracking
    {
        get => PlotPositionTracker.IsStarted;
    }

    /// <summary>
    /// Picks a tracker the first time it is read after a reset. Example: CollectionType null is
    /// first stored as PlotEvents and the plot-event tracker is returned; EnterPress gives the
    /// enter-press tracker; any other type is resolved by GnssCollectionType.GetTracker.
    /// </summary>
    public PlotPositionTracker? PlotPositionTracker
    {
        get
        {
            if (_tracker != null)
            {
                return _tracker;
            }

            // A missing collection type is stored as PlotEvents, so an unset setting behaves like
            // plot events.
            CollectionType ??= GnssCollectionType.PlotEvents;

            if (CollectionType == GnssCollectionType.PlotEvents)
            {
                _tracker = PlotEventPositionTracker;
            }
            else if (CollectionType == GnssCollectionType.EnterPress)
            {
                _tracker = EnterPressPositionTracker;
            }
            else
            {
                // GetTracker may give null; then nothing is cached and the next read tries again.
                _tracker = GnssCollectionType.GetTracker(CollectionType);
            }

            if (_tracker != null)
            {
                // Subscribed once per selection; DetachFromCollector and CleanupPlotTrackers
                // remove it.
                _tracker.IsStartedChanged += WhenPlotPositionTrackerStarts;
            }

            return _tracker;
        }
    }

    public string PortName
    {
        get => GnssModule.PortName;
        set => ((IComponentContainer)GnssModule).TrySetPropertyValue(PortNamePropertyName, value, true);
    }

    public static string PortNamePropertyName => nameof(PortName);

    /// <summary>
    /// A change is pushed to the serial data provider in RaiseDevicePropertyChanged.
    /// </summary>
    public bool PPSEnabled
    {
        get => GetPropertyValue(() => PPSEnabled);
        set => SetPropertyValue(() => PPSEnabled, value);
    }

    public ReceiverType ReceiverType
    {
        get => GnssModule.ReceiverType;
        set => ((IComponentContainer)GnssModule).TrySetPropertyValue(nameof(ReceiverType), value, true);
    }

    public AdditionalTripActionObserver TripActionObserver { get; }

    /// <summary>
    /// Shared with HandleEnterPress, so presses reach the same instance the collection uses.
    /// </summary>
    protected EnterPressPositionTracker EnterPressPositionTracker
    {
        get
        {
            return _enterPressPositionTracker ??= new EnterPressPositionTracker(AttachedParent, this,
                _loggerFactory.CreateLogger<EnterPressPositionTracker>());
        }
    }

    protected PlotEventPositionTracker PlotEventPositionTracker
    {
        get
        {
            return _plotEventPositionTracker ??= new PlotEventPositionTracker(AttachedParent, this,
                _loggerFactory.CreateLogger<PlotEventPositionTracker>());
        }
    }

    /// <summary>
    /// The data source compared against in GetCycleValue and GetPlotValue to return the raw
    /// position.
    /// </summary>
    protected DeviceProperty PositionDatasource => GnssModule.PositionDatasource;

    public IServiceProvider Services { get; }

    /// <summary>
    /// Uses the manager's image rather than one of its own.
    /// </summary>
    public override string ImagePath => ((ComponentContainer)Manager).ImagePath!;

    public override string DisplayName => Properties.Resources.GnssAttachment;

    public Task<NmeaEmulator> GetEmulator()
    {
        return GnssModule.GetEmulator();
    }

    public UnitValue GetObserverOffset(int observer)
    {
        return Manager.GetObserverOffset(observer);
    }

    public IDeviceProperty AlleyLengthProperty => Manager.AlleyLengthProperty;

    public IDeviceProperty PlotLengthProperty => Manager.PlotLengthProperty;

    public IDeviceProperty LengthOffsetProperty => Manager.LengthOffsetProperty;

    public IDeviceProperty WidthOffsetProperty => Manager.WidthOffsetProperty;

    /// <summary>
    /// Resolved from the service provider on every read; GetRequiredService throws rather than
    /// returning null.
    /// </summary>
    public IFieldObserver FieldObserver => Services.GetRequiredService<IFieldObserver>();

    /// <summary>
    /// Resolved once and cached; GetRequiredService throws when absent, so a returned value is not
    /// null.
    /// </summary>
    public IDistanceTripper DistanceTripper => _distanceTripper ??= Services.GetRequiredService<IDistanceTripper>();
    /// <summary>
    /// Set by AttachToCollector; DetachFromCollector leaves it as it is.
    /// </summary>
    public IPlotCollector? AttachedParent { get; private set; }

    public IGnssModule GnssModule { get; }

    /// <summary>
    /// A change is handled in RaiseDevicePropertyChanged, which drops the cached tracker.
    /// </summary>
    public GnssCollectionType? CollectionType
    {
        get => GetPropertyValue(() => CollectionType);
        set => SetPropertyValue(() => CollectionType, value!);
    }

    public AdditionalTripAction AdditionalTripAction
    {
        get => GetPropertyValue(() => AdditionalTripAction);
        set => SetPropertyValue(() => AdditionalTripAction, value);
    }

    public TripOrigin TripOrigin
    {
        get => GetPropertyValue(() => TripOrigin);
        set => SetPropertyValue(() => TripOrigin, value);
    }

    /// <summary>
    /// This and the following read-write dimensions are stored in Manager; this class keeps no
    /// copy.
    /// </summary>
    public double OffsetLatitude
    {
        get => Manager.OffsetLatitude;
        set => Manager.OffsetLatitude = value;
    }

    public double OffsetLongitude
    {
        get => Manager.OffsetLongitude;
        set => Manager.OffsetLongitude = value;
    }

    /// <summary>
    /// Handlers are attached to the manager's event directly, so the sender they see is whatever
    /// the manager passes.
    /// </summary>
    public event EventHandler<GnssPositionReceivedEventArgs>? OffsetPositionReceived
    {
        add => Manager.OffsetPositionReceived += value;
        remove => Manager.OffsetPositionReceived -= value;
    }

    public double PlotWidth
    {
        get => Manager.PlotWidth;
        set => Manager.PlotWidth = value;
    }

    public double PlotLength
    {
        get => Manager.PlotLength;
        set => Manager.PlotLength = value;
    }

    public double AlleyLength
    {
        get => Manager.AlleyLength;
        set => Manager.AlleyLength = value;
    }

    public double LengthOffset
    {
        get => Manager.LengthOffset;
        set => Manager.LengthOffset = value;
    }

    public double StackAlleyLength
    {
        get => Manager.StackAlleyLength;
        set => Manager.StackAlleyLength = value;
    }

    public bool HasStackedPlots
    {
        get => Manager.HasStackedPlots;
        set => Manager.HasStackedPlots = value;
    }

    public int PlotsPerStack
    {
        get => Manager.PlotsPerStack;
        set => Manager.PlotsPerStack = value;
    }

    /// <summary>
    /// Read-only statistics and offsets, also taken from Manager.
    /// </summary>
    public double WidthOffset => Manager.WidthOffset;
    public double UpdateRate => Manager.UpdateRate;
    public double AverageUpdateRate => Manager.AverageUpdateRate;
    public double AverageClockOffset => Manager.AverageClockOffset;
    public Speed AverageSpeed => Manager.AverageSpeed;

    public override string Name => Properties.Resources.GnssAttachment;
    public override string Version => _version;

    public DataPosition? DataPosition { get; set; }

    /// <summary>
    /// This is a collection of identifiers that are to be applied to captured data.
    /// </summary>
    public IdentifierConfiguration? Identifiers { get; set; }

    /// <summary>
    /// Does nothing but log a warning when the device is not enabled. Otherwise it logs the map and
    /// plot dimensions, then prepares the distance tripper and the trip action observer, in that
    /// order.
    /// </summary>
    public Task SetupForCollect()
    {
        if (!IsEnabled)
        {
            Logger.LogWarning("GNSS was not enabled when collection was entered");
            return Task.CompletedTask;
        }

        Logger.LogInformation("Setting up GNSS services for collection");

        // Field creator, map project and map context may all be missing; the null-conditional
        // chain logs nulls instead of throwing.
        var plotDimension = FieldObserver.FieldCreator?.PlotDimensions;

        var mapContext = FieldObserver.MapProject?.MapAccess?.MapContext;
        Logger.LogInformation(
            "MAP INFO -> [name:{MapName}] [{RangesDeep}x{RowsWide}] [plot length:{PlotLength}{PlotLengthUnits}] [alley length:{AlleyLength}{AlleyLengthUnits}] [plot width:{PlotWidth}{PlotWidthUnits}]",
            mapContext?.Name, mapContext?.MapSize?.RangesDeep, mapContext?.MapSize?.RowsWide,
            plotDimension?.DisplayPlotLength, plotDimension?.DisplayPlotLengthUnits, plotDimension?.DisplayAlleyLength,
            plotDimension?.DisplayAlleyUnits, plotDimension?.DisplayPlotWidth, plotDimension?.DisplayPlotWidthUnits
        );

        DistanceTripper?.SetupForCollect();

        TripActionObserver.SetupForCollect();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Subscribes to the collector and the template context, then raises AttachedParentChanged so
    /// listeners see the new parent.
    /// </summary>
    public Task AttachToCollector(IPlotCollector collector)
    {
        AttachedParent = collector;

        collector.CollectionEnabledChanged += WhenCollectionEnabledChanges;

        _templateContext = Services.GetRequiredService<ITemplateContext>();
        _templateContext.TemplateChanged += TemplateContextOnTemplateChanged;
        _templateContext.CustomizeTrait += WhenCustomizeTrait;

        AttachedParentChanged?.Invoke(this, EventArgs.Empty);

        // Grain gage collectors reload stored settings after attaching, and the log shows the
        // tripper's distance and enabled state after that reload.
        if (collector is IHMGrainGage grainGage)
        {
            var distanceTripper = DistanceTripper;

            LoadStoredSettings();

            Logger.LogDebug("Distance tripping settings: Distance: {0:N2} m. Enabled: {1}", distanceTripper.TripDistance,
                distanceTripper.IsDistanceTripEnabled);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Cycle completion needs no GNSS work; positions are cleared per plot in PostPlotHook.
    /// </summary>
    public Task CompleteCycle(int observer, int cycle, int completedCycles, bool flush)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Requires an attached parent. The tracker advances only when observer equals TotalObservers:
    /// with 3 observers, calls for 1 and 2 leave the plot unchanged and the call for 3 advances it.
    /// </summary>
    public Task CompletePlot(int observer, int currentCycle, int completedCycles)
    {
        if (observer == AttachedParent!.TotalObservers)
        {
            PlotPositionTracker?.AdvancePlot();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Undoes the subscriptions from AttachToCollector, then raises ParentDetached before
    /// AttachedParentChanged.
    /// </summary>
    public Task DetachFromCollector(IPlotCollector collector)
    {
        collector.CollectionEnabledChanged -= WhenCollectionEnabledChanges;

        if (_templateContext != null)
        {
            _templateContext.TemplateChanged -= TemplateContextOnTemplateChanged;
            _templateContext.CustomizeTrait -= WhenCustomizeTrait;
        }

        ParentDetached?.Invoke(this, EventArgs.Empty);
        AttachedParentChanged?.Invoke(this, EventArgs.Empty);

        // Only the tracker subscription is removed; the tracker stays cached for a later attach.
        if (_tracker != null)
        {
            _tracker.IsStartedChanged -= WhenPlotPositionTrackerStarts;
        }

        return Task.CompletedTask;
    }

    public event EventHandler<DevicePropertyChangedEventArgs<AdditionalTripAction>>? TripActionChanged;
    public event EventHandler<DevicePropertyChangedEventArgs<TripOrigin>>? TripPositionChanged;
    public event EventHandler? AttachedParentChanged;

    /// <summary>
    /// Presses are ignored unless the collection type is EnterPress.
    /// </summary>
    public Task HandleEnterPress()
    {
        if (CollectionType == GnssCollectionType.EnterPress)
        {
            EnterPressPositionTracker.HandleEnterPress();
        }

        return Task.CompletedTask;
    }

    public Task PostCycleHook(int observer, int cycle, int completedCycles, bool flush)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// The tracker hears about the plot ending before the observer's cycle position is removed. A
    /// missing entry is logged but not treated as an error.
    /// </summary>
    public Task PostPlotHook(int observer, int currentCycle, int completedCycles)
    {
        PlotPositionTracker?.OnPlotEnding(observer, currentCycle, completedCycles);

        if (_rawCyclePositions.ContainsKey(observer))
        {
            _rawCyclePositions.Remove(observer);
        }
        else
        {
            Logger.LogWarning("Plot completed but no GNSS cycle data was found for observer {0}", observer);
        }

        return Task.CompletedTask;
    }

    public Task PostScriptHook(int observer, CycleScriptType scriptType, DeviceScriptStatus scriptStatus, int errorCode,
        Exception? exception)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Captures the position for an observer at the start of a cycle. The module's Position is
    /// used, or LastReceived when Position is null; with distance tripping on, a tripped position
    /// can replace it. Positions older than 500 ms are stored with a warning.
    /// </summary>
    public Task PreCycleHook(int observer, int cycle, int completedCycles, bool flush)
    {
        // TryAdd keeps an existing entry, so when this cycle gets no position, the entry keeps the
        // previous cycle's position from the same plot, or null on the first cycle.
        _rawCyclePositions.TryAdd(observer, null);

        var currentPosition = GnssModule.Position ?? GnssModule.LastReceived;

        Logger.LogInformation(
            "RawTripPositions: Before overriding observer {0} position with cycle {1} data, completedCycles: {2}, flush: {3} {4}",
            observer, cycle, completedCycles, flush, currentPosition);

        if (DistanceTripper?.IsDistanceTripEnabled ?? false)
        {
            // A flush uses the position saved when the countdown started and clears it so it is
            // used once; if that was null, the cycle gets no position.
            if (flush)
            {
                currentPosition = DistanceTripper.FlushCyclePositionAfterCountdownStarts;
                DistanceTripper.FlushCyclePositionAfterCountdownStarts = null;
            }
            else if (DistanceTripper.RawTripPositions.TryGetValue(cycle, out var cyclePosition))
            {
                // A null trip position for this cycle falls back to the module position rather
                // than clearing it.
                currentPosition = cyclePosition ?? currentPosition;
            }

            Logger.LogInformation("RawTripPositions: Overriding observer {0} position with cycle {1} data {2}",
                observer, cycle, currentPosition);
        }

        if (currentPosition == null)
        {
            Logger.LogWarning("No cycle position could be captured because the GNSS position was empty");
        }
        else
        {
            var elapsedTime = currentPosition.GetElapsedTime();
            // Example: a position 620 ms old logs a warning and is still stored.
            if (elapsedTime.TotalMilliseconds > 500)
            {
                Logger.LogWarning("The cycle position was {0} ms old when captured", elapsedTime.TotalMilliseconds);
            }

            _rawCyclePositions[observer] = currentPosition;
        }

        // The tracker is told after the position is stored, so it can read this cycle's capture.
        PlotPositionTracker?.OnCycleStarting(observer, cycle, completedCycles, flush);

        return Task.CompletedTask;
    }

    public Task PrePlotHook(int observer, int currentCycle, int cyclesCompleted)
    {
        PlotPositionTracker?.OnPlotStarting(observer, currentCycle, cyclesCompleted);
        return Task.CompletedTask;
    }

    public Task PreScriptHook(int observer, CycleScriptType scriptType)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checked in order: a distance-tripper value wins; a missing or null capture gives a
    /// value-less CycleValue; the raw position comes with its dependency captures; offset latitude
    /// and longitude shift the capture. Any other data source goes to the base class.
    /// </summary>
    public override CycleValue GetCycleValue(IDataSourceProperty dataSource, int observer,
        int currentCycle,
        int range, int row)
    {
        var tripOriginValue = DistanceTripper.GetCycleValue(dataSource, observer, currentCycle,
            range, row);
        if (tripOriginValue != null)
        {
            return tripOriginValue;
        }

        // Covers both a cycle that never started for this observer and one that started without a
        // position.
        if (!_rawCyclePositions.ContainsKey(observer) || _rawCyclePositions[observer] == null)
        {
            Logger.LogWarning(
                "Could not determine cycle position for observer {Observer}. Current position: {Position}. Plot {Range}, {Row}",
                observer, GnssModule.Position, range, row);

            return new CycleValue(null, dataSource.DevicePropertyUnits,
                ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Empty);
        }

        var dependencies = ImmutableDictionary.CreateBuilder<DevicePropertyIdentifier, DevicePropertyValueCapture>();
        GnssPosition position;
        if (dataSource.Equals(PositionDatasource))
        {
            position = _rawCyclePositions[observer]!;

            // Fills the builder with latitude, heading, speed and similar values taken from the
            // same captured position.
            LoadPositionDependencies(this, dataSource, position!, dependencies);

            return new CycleValue(position!, dataSource.DevicePropertyUnits, dependencies.ToImmutable());
        }

        if (dataSource.Equals(Manager.OffsetLatitudeDatasource))
        {
            var rawPosition = _rawCyclePositions[observer]!;

            // The raw capture is passed as both current and previous position, so the offset uses
            // only this one capture.
            position = ApplyOffset(rawPosition, rawPosition, observer)!;

            return new CycleValue(position.Latitude, dataSource.DevicePropertyUnits, dependencies.ToImmutable());
        }

        if (dataSource.Equals(OffsetLongitudeDatasource))
        {
            var rawPosition = _rawCyclePositions[observer]!;

            position = ApplyOffset(rawPosition, rawPosition, observer)!;

            return new CycleValue(position.Longitude, dataSource.DevicePropertyUnits, dependencies.ToImmutable());
        }

        // A data source named TripType goes to the base class without the warning.
        if (dataSource.Name != "TripType")
        {
            Logger.LogWarning("No GNSS Cycle data for datasource {0} on cycle {1}", dataSource.Name, currentCycle);
        }

        return base.GetCycleValue(dataSource, observer, currentCycle, range, row);
    }

    public IDeviceProperty OffsetLatitudeDatasource => Manager.OffsetLatitudeDatasource;
    public IDeviceProperty OffsetLongitudeDatasource => Manager.OffsetLongitudeDatasource;

    /// <summary>
    /// Checked in order: a distance-tripper value wins; raw position and offset latitude come from
    /// the tracker; offset longitude builds dependency captures first; other data sources go to the
    /// base class.
    /// </summary>
    public override PlotValue? GetPlotValue(IDataSourceProperty dataSource, int observer,
        int completedCycles,
        int range, int row)
    {
        var tripPlotValue = DistanceTripper.GetPlotValue(dataSource, observer, completedCycles, range,
            row);
        if (tripPlotValue != null)
        {
            return tripPlotValue;
        }

        if (dataSource.Equals(PositionDatasource))
        {
            if (PlotPositionTracker == null)
            {
                Logger.LogWarning("Plot position tracker was not set when plot completed");
                return null;
            }

            return PlotPositionTracker.GetRawPlotValue(dataSource, observer);
        }

        if (dataSource.Equals(OffsetLatitudeDatasource))
        {
            if (PlotPositionTracker == null)
            {
                Logger.LogWarning("Plot position tracker was not set when plot completed");
                return null;
            }

            // Passes no dependency builder, unlike the offset longitude case below.
            return PlotPositionTracker.GetOffsetPlotValue(dataSource, observer, null);
        }

        if (dataSource.Equals(OffsetLongitudeDatasource))
        {
            // Captures each dependency of the data source for the plot at range and row.
            var builder = ImmutableDictionary.CreateBuilder<DevicePropertyIdentifier, DevicePropertyValueCapture>();
            foreach (var dependency in dataSource.Dependencies)
            {
                if (FieldObserver != null)
                {
                    // The AB-projected bottom-left corner is read from the field creator's plot at
                    // range and row; Y is stored as latitude and X as longitude.
                    if (dependency.Equals(FieldObserver.ABProjectedBottomLeftLatitudeProperty))
                    {
                        var point = FieldObserver.FieldCreator![range, row].BottomLeft;

                        builder.Add(dependency.GetId(),
                            new DevicePropertyValueCapture(dependency, point.Y));

                        continue;
                    }

                    if (dependency.Equals(FieldObserver.ABProjectedBottomLeftLongitudeProperty))
                    {
                        var point = FieldObserver.FieldCreator![range, row].BottomLeft;

                        builder.Add(dependency.GetId(),
                            new DevicePropertyValueCapture(dependency, point.X));

                        continue;
                    }
                }

                // Dependencies other than the two corner properties are captured at their current
                // value.
                builder.Add(dependency.GetId(),
                    new DevicePropertyValueCapture(dependency, dependency.Value));
            }

            return PlotPositionTracker.GetOffsetPlotValue(dataSource, observer, builder);
        }

        // The base call receives completedCycles but not range or row.
        return base.GetPlotValue(dataSource, observer, completedCycles);
    }

    public GnssPluginManager Manager { get; }

    public PluginConfiguration Configuration { get; }

    /// <summary>
    /// Clears _disabling only after the base raise has finished, so a disconnect reported during it
    /// still counts as intentional.
    /// </summary>
    public override async ValueTask RaiseDeviceDisabled(DisabledEventArgs args)
    {
        await base.RaiseDeviceDisabled(args);
        _disabling = false;
    }

    public void HandleKeyPress(Key key, ModifierKeys modifierKeys)
    {
        Manager.HandleKeyPress(key, modifierKeys);
    }

    /// <summary>
    /// Falls back to 1 while no collector is attached.
    /// </summary>
    public int TotalObservers => AttachedParent?.TotalObservers ?? 1;

    /// <summary>
    /// Registered in milliseconds in RegisterProperties.
    /// </summary>
    public int CommunicationDelay
    {
        get => GetPropertyValue(() => CommunicationDelay);
        set => SetPropertyValue(() => CommunicationDelay, value);
    }

    // Built on first use: the button view model holds a WPF Color, so building the list loads WPF.
    public IList<QuadFieldViewButtonViewModel> QuadFieldViewButtons => _quadFieldViewButtons ??= new List<QuadFieldViewButtonViewModel>();

    private IList<QuadFieldViewButtonViewModel>? _quadFieldViewButtons;

    // Key presses the module does not consume (from the emulator window) are routed to the manager. Subscribed when
    // the emulator is enabled, not in the constructor: the handler's type takes WPF key types, which load WPF.
    private void RouteEmulatorKeys()
    {
        ((GnssModule)GnssModule).ExtraneousKeyPress -= WhenExtraneousKeyPress;
        ((GnssModule)GnssModule).ExtraneousKeyPress += WhenExtraneousKeyPress;
    }

    /// <summary>
    /// Routes emulator key presses through the same path as HandleKeyPress, ending in the manager.
    /// </summary>
    private void WhenExtraneousKeyPress(KeyPressArgs args, ModifierKeys modifiers) => HandleKeyPress(args.Key, modifiers);

    /// <summary>
    /// Applies the width and length offset to the provided position
    /// </summary>
    /// <param name="current">The current position (taken from the antenna)</param>
    /// <param name="previous">The previous position</param>
    /// <param name="observer">The observer index. Zero indexed.</param>
    /// <returns></returns>
    public GnssPosition? ApplyOffset(GnssPosition? current, GnssPosition? previous, int observer)
    {
        return Manager.ApplyOffset(current, previous, observer);
    }

    /// <summary>
    /// Applies the width and length offset to the provided position
    /// </summary>
    /// <param name="currentPosition">The current position (taken from the antenna)</param>
    /// <param name="observer">The observer index. Zero indexed.</param>
    /// <returns></returns>
    public GnssPosition ApplyOffset(GnssPosition currentPosition, int observer = 1)
    {
        // The observer defaults to 1 when not given.
        return Manager.ApplyOffset(currentPosition, observer)!;
    }

    public static GnssPosition? ApplyOffset(GnssPosition? position, GnssPosition? previousPosition,
        IDeviceProperty widthOffsetProperty,
        IDeviceProperty lengthOffsetProperty,
        UnitValue observerOffset,
        double? thresholdHeading = null)
    {
        // Both properties must hold a double and have units with a default unit; the casts throw
        // otherwise. The values are wrapped in their default unit and passed on.
        return ApplyOffset(position, previousPosition,
            new UnitValue((double)widthOffsetProperty.Value!, widthOffsetProperty.DevicePropertyUnits!.DefaultUnit!),
            new UnitValue((double)lengthOffsetProperty.Value!, lengthOffsetProperty.DevicePropertyUnits!.DefaultUnit!),
            observerOffset,
            thresholdHeading);
    }

    public static GnssPosition? ApplyOffset(GnssPosition? currentPosition, GnssPosition? previousPosition,
        UnitValue widthOffsetValue,
        UnitValue lengthOffsetValue,
        UnitValue observerOffsetValue,
        double? thresholdHeading = null)
    {
        // Fully qualified because inside this class the simple name FieldObserver means the
        // property, not the type that holds GetHeading.
        var heading = ELBELIA.Gnss.Plugin.FieldObserver.GetHeading(currentPosition, previousPosition, thresholdHeading);
        // Without a heading there is no direction to offset along, so no position is returned.
        if (heading == null)
        {
            return null;
        }

        return ApplyOffset((Point2D?)currentPosition, widthOffsetValue, lengthOffsetValue, observerOffsetValue,
            heading.Value);
    }

    public event EventHandler? ParentDetached;

    /// <summary>
    /// Applies the width and length offset to the provided position
    /// </summary>
    /// <param name="currentPosition">The current position (taken from the antenna)</param>
    /// <param name="observerOffsetValue">The observer offset value</param>
    /// <param name="heading">The heading</param>
    /// <returns></returns>
    public static GnssPosition? ApplyOffset(Point2D? currentPosition,
        UnitValue widthOffsetValue,
        UnitValue lengthOffsetValue,
        UnitValue observerOffsetValue, double heading)
    {
        // The heading is in degrees and is not normalized after adding or subtracting. Example:
        // heading 0, length −2 m, width 1.5 m, observer 0 moves 2 m on heading 180, then 1.5 m on
        // heading 90, and returns that point.
        if (currentPosition == null)
        {
            return null;
        }

        var lengthOffset = lengthOffsetValue.ConvertTo(Unit.Meter).ToDouble();
        var headingModified = heading;
        // A negative length offset moves backwards: the heading is turned 180 degrees and the
        // absolute distance is used.
        if (lengthOffset < 0)
        {
            headingModified += 180.0;
        }

        var destinationCoordinate = currentPosition.GetDestinationCoordinate(headingModified, Math.Abs(lengthOffset));

        var widthOffset = widthOffsetValue.ConvertTo(Unit.Meter).ToDouble();
        // The width step starts again from the original heading, not the one turned for the length
        // step.
        headingModified = heading;
        // This logic checks the value of the width offset to make sure we are on the proper side of the antenna
        if (widthOffset < 0)
        {
            headingModified -= 90.0;
        }
        else
        {
            headingModified += 90.0;
        }

        destinationCoordinate =
            destinationCoordinate.GetDestinationCoordinate(headingModified, Math.Abs(widthOffset));

        // Compares the raw number before unit conversion; zero is zero in any unit, so no observer
        // step is taken.
        if (observerOffsetValue.ToDouble().Equals(0.0))
        {
            // The new position is built from the moved coordinate alone, so time, speed and
            // accuracy of the input are not carried over.
            return new GnssPosition(destinationCoordinate)
            {
                Latitude = destinationCoordinate.Latitude,
                Longitude = destinationCoordinate.Longitude
            };
        }

        // The observer offset is always applied to the right of the heading, and its signed value
        // in meters is passed unchanged as the distance.
        headingModified = heading + 90;

        destinationCoordinate = destinationCoordinate.GetDestinationCoordinate(
            headingModified,
            observerOffsetValue.ConvertTo(Unit.Meter).ToDouble());

        return new GnssPosition(destinationCoordinate)
        {
            Latitude = destinationCoordinate!.Latitude,
            Longitude = destinationCoordinate.Longitude
        };
    }

    /// <summary>
    /// Captures one value for each dependency of the data source from the given position. Offset
    /// and plot width values are included only when there is no display prefix. Dependencies
    /// without a value are skipped, and the rest are renamed with the prefix and registered on the
    /// data source if new.
    /// </summary>
    protected internal static void LoadPositionDependencies(IGnssAttachment gnssAttachment, IDataSourceProperty dataSource,
        GnssPosition position, ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Builder dependencies,
        string? displayPrefix = null)
    {
        foreach (var propertyDependency in dataSource.Dependencies)
        {
            // Speed is given in meters per second and altitude is sea-level altitude; an unknown
            // name or a null position gives null.
            var newValue = propertyDependency.Name switch
            {
                nameof(position.Latitude) => position?.Latitude,
                nameof(position.Longitude) => position?.Longitude,
                "Heading" => position?.TrueHeading,
                nameof(position.Speed) => position?.Speed?.MetersPerSecond,
                "Altitude" => position?.SeaLevelAltitude,
                nameof(position.Accuracy.EstimatedHorizontalError) => position?.Accuracy?.EstimatedHorizontalError,
                "WidthOffset" when string.IsNullOrEmpty(displayPrefix) => gnssAttachment.WidthOffset,
                "LengthOffset" when string.IsNullOrEmpty(displayPrefix) => gnssAttachment.LengthOffset,
                "PlotWidth" when string.IsNullOrEmpty(displayPrefix) => gnssAttachment.PlotWidth,
                _ => (double?)null
            };

            if (newValue == null)
            {
                Trace.WriteLine("No data added for dependency " + propertyDependency.Name);
                continue;
            }

            var dependency = propertyDependency.WithNamingPrefix(displayPrefix);
            // Registers the prefixed dependency once; later calls find it and skip registration.
            if (!dataSource.HasDependency(dependency.Name!))
            {
                dataSource.RegisterDependency(dependency);
            }

            var key = dependency.GetId();
            var value = new DevicePropertyValueCapture(dependency, newValue);
            // A key already in the builder is overwritten, so the last capture for an id wins.
            if (!dependencies.TryAdd(key, value))
            {
                dependencies[key] = value;
            }
        }
    }

    /// <summary>
    /// Always uses observer 1.
    /// </summary>
    public GnssPosition? ApplyOffset(GnssPosition? position, GnssPosition? previousPosition)
    {
        return Manager.ApplyOffset(position, previousPosition, 1);
    }

    /// <summary>
    /// Only the plot-event tracker is unsubscribed, stopped and reset; others are left running as
    /// they are. Clearing the cache makes the next read choose again from the current
    /// CollectionType.
    /// </summary>
    public void CleanupPlotTrackers()
    {
        if (_plotEventPositionTracker != null)
        {
            _plotEventPositionTracker.IsStartedChanged -= WhenPlotPositionTrackerStarts;
            _plotEventPositionTracker.Stop();
            _plotEventPositionTracker.Reset();
        }

        _tracker = null;
    }

    /// <summary>
    /// Disables the module first, then clears the emulator flag while remembering it, so the
    /// emulator control can be hidden at the end.
    /// </summary>
    protected override async Task DisableDevice()
    {
        await GnssModule.Disable();

        var emulatorWasEnabled = EnableEmulator;
        EnableEmulator = false;
        // Takes the module's connection state rather than setting false outright.
        IsEnabled = GnssModule.ConnectionAvailable;

        // Removed before further teardown, so this disable does not also trigger the disconnect
        // handler.
        GnssModule.Disconnected -= WhenGnssModuleDisables;

        TripActionObserver.Disable();

        if (emulatorWasEnabled)
        {
            var emulatorControl = await GnssModule.GetEmulatorControl();
            await emulatorControl.Hide();
        }
    }

    /// <summary>
    /// Only modules that are enabled and have diagnostics on are switched off, before the base
    /// class.
    /// </summary>
    protected override async Task DisableDiagnosticsCore()
    {
        foreach (var module in DeviceModules)
        {
            if (module.IsEnabled && module.IsDiagnosticsEnabled)
            {
                await module.DisableDiagnostics();
            }
        }

        await base.DisableDiagnosticsCore();
    }

    /// <summary>
    /// Removes the trait handler, runs base disposal, then disposes the manager and finally the
    /// module.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore()
    {
        if (_templateContext != null)
        {
            _templateContext.CustomizeTrait -= WhenCustomizeTrait;
        }

        await base.DisposeAsyncCore();

        await Manager.DisposeAsync();
        await GnssModule.DisposeAsync();
    }

    /// <summary>
    /// Throws InvalidOperationException if any enabled device interface is a GNSS plugin; the count
    /// check only skips an empty loop.
    /// </summary>
    protected override async Task<bool> EnableDevice()
    {
        var pluginAccessor = Services.GetRequiredService<IPluginAccessor>();
        if (pluginAccessor.AllEnabledDeviceInterfaces.Count > 0)
        {
            foreach (var item in pluginAccessor.AllEnabledDeviceInterfaces)
            {
                if (item is IGnssPlugin)
                {
                    throw new InvalidOperationException("Cannot have multiple GNSS plugins enabled at once");
                }
            }
        }

        // With the data monitor off, the user is warned that fix quality notifications stop;
        // otherwise the manager's timeout is reset before connecting.
        if (GnssModule.DisableDataTimeout)
        {
            Logger.LogWarning("GPS data monitor has been disabled");
            ToastNotificationPost.SendWarning(Properties.Resources.Fix_quality_notifications_have_been_disabled_because_the_GPS_data_monitor_is_disabled_in_the_settings_,
                Properties.Resources.GPS_Data_Monitor_Disabled);
        }
        else
        {
            Manager.ResetDataTimeout();
        }

        // A synchronized NMEA receiver's watchdog follows the same setting.
        if (GnssModule.GnssDevice is SynchronizedNmeaReceiver snmReceiver)
        {
            snmReceiver.SynchronizedNmea.DisableDataWatchdog = GnssModule.DisableDataTimeout;
        }

        // The emulator path also routes emulator key presses; the hardware path turns connection
        // errors into DeviceEnableException while Enable runs.
        if (EnableEmulator)
        {
            Logger.LogInformation("Enabling GNSS emulator");
            RouteEmulatorKeys();
            await GnssModule.EnableEmulator();
        }
        else
        {
            GnssModule.Error += WhenConnectionErrorOcurrs;
            try
            {
                await GnssModule.Enable();
            }
            finally
            {
                // The error handler is removed whether Enable succeeded or threw, so later errors
                // no longer throw DeviceEnableException.
                GnssModule.Error -= WhenConnectionErrorOcurrs;
            }
        }

        // Subscribed after either path so a later disconnect disables this device.
        GnssModule.Disconnected += WhenGnssModuleDisables;

        // Runs once: warns when a legacy offset was configured, zeroes the center width offset,
        // marks the migration done and stores settings so it does not repeat.
        if (!Manager.OffsetMigrationPerformed)
        {
            if (Manager.HasConfiguredLegacyOffset)
            {
                UserNotificationPost.SendNormal(Properties.Resources.OffsetMigrationWarning,
                    Properties.Resources.OffsetMigrationCaption);
            }

            Manager.CenterWidthOffset = 0;
            Manager.OffsetMigrationPerformed = true;

            StoreSettings();
        }

        // Enabling succeeds only when the module reports a connection.
        return GnssModule.ConnectionAvailable;
    }

    /// <summary>
    /// Only modules that are enabled and have diagnostics off are switched on, before the base
    /// class.
    /// </summary>
    protected override async Task EnableDiagnosticsCore()
    {
        foreach (var module in DeviceModules)
        {
            if (module.IsEnabled && !module.IsDiagnosticsEnabled)
            {
                await module.EnableDiagnostics();
            }
        }

        await base.EnableDiagnosticsCore();
    }

    /// <summary>
    /// Only one branch runs per change, and the base class is called in every case.
    /// </summary>
    protected override ValueTask RaiseDevicePropertyChanged(DevicePropertyChangedEventArgs e)
    {
        if (e.Property.Name.Equals(CollectionTypePropertyName))
        {
            // A new collection type makes the cached tracker stale, so it is dropped.
            CleanupPlotTrackers();
        }
        else if (e.Property.Name.Equals(nameof(PPSEnabled)))
        {
            if (GnssModule.GnssDevice != null)
            {
                IGnssDataProvider? dataProvider = null;
                // Both checks assign the provider; when a device matches both, the second
                // assignment is kept.
                if (GnssModule.GnssDevice is IGnssReceiver conventionalReceiver)
                {
                    dataProvider = ((INmeaGnssDevice)conventionalReceiver).DataProvider;
                }

                if (GnssModule.GnssDevice is INmeaGnssDevice nmeaDevice)
                {
                    dataProvider = nmeaDevice.DataProvider;
                }

                // Only a serial port provider can take the pulse setting; other providers ignore
                // PPSEnabled.
                if (dataProvider is SerialPortGnssDataProvider serialPortGnssDataProvider)
                {
                    serialPortGnssDataProvider.PulseEnabled = PPSEnabled;
                }
            }
        }
        else if (e.Property.Equals(GetProperty(() => AdditionalTripAction)))
        {
            // Raises the typed trip events before the base class raises the general change.
            RaiseTripActionChanged(new DevicePropertyChangedEventArgs<AdditionalTripAction>(e.Property,
                (AdditionalTripAction)e.OldValue, (AdditionalTripAction)e.NewValue));
        }
        else if (e.Property.Equals(GetProperty(() => TripOrigin)))
        {
            RaiseTripPositionChanged(new DevicePropertyChangedEventArgs<TripOrigin>(e.Property,
                (TripOrigin)e.OldValue, (TripOrigin)e.NewValue));
        }

        return base.RaiseDevicePropertyChanged(e);
    }

    protected override ValueTask RaiseDisabling(AsyncCancelEventArgs args)
    {
        // Set before the base raise so a disconnect caused by disabling is not reported as
        // unexpected.
        _disabling = true;
        return base.RaiseDisabling(args);
    }

    protected virtual void RaiseTripActionChanged(DevicePropertyChangedEventArgs<AdditionalTripAction> e)
    {
        TripActionChanged?.Invoke(this, e);
    }

    protected virtual void RaiseTripPositionChanged(DevicePropertyChangedEventArgs<TripOrigin> e)
    {
        TripPositionChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Each module saves its settings, SettingsSaved is raised, and then this device's file is
    /// written.
    /// </summary>
    protected override async Task SaveSettingsCore()
    {
        foreach (var module in DeviceModules)
        {
            await module.SaveSettings();
        }

        await RaiseSettingsSaved();
        StoreSettings();
    }

    private string ConvertDisplay(AdditionalTripAction arg)
    {
        // Gives display text for each trip action; any other value throws
        // ArgumentOutOfRangeException.
        return arg switch
        {
            AdditionalTripAction.None => Properties.Resources.None,
            AdditionalTripAction.RemoteEnter => Properties.Resources.RemoteEnter,
            AdditionalTripAction.Warning => Properties.Resources.WarnMissedCycle,
            _ => throw new ArgumentOutOfRangeException(nameof(arg), arg, null)
        };
    }

    private string ConvertToDisplay(TripOrigin arg)
    {
        return arg switch
        {
            TripOrigin.AntennaPosition => Properties.Resources.Antenna,
            TripOrigin.OffsetPosition => Properties.Resources.OffsetPosition,
            _ => throw new ArgumentOutOfRangeException(nameof(arg), arg, null)
        };
    }

    private void LoadStoredSettings()
    {
        // A failed load only logs an error; the properties keep their current values.
        var success = Manager.LoadSettings(this, SettingsFileName);
        if (!success)
        {
            Logger.LogError("No settings found for GNSS Attachment.");
        }
    }

    /// <summary>
    /// Collection type is both a diagnostic and a setting; trip action and origin are settings
    /// only; IsTracking is a diagnostic only; PPSEnabled is given neither group here.
    /// </summary>
    private void RegisterProperties()
    {
        var deviceDiagnosticsGroup = GnssModule.ConfigurationGroup;

        RegisterProperty<GnssCollectionType>(() => CollectionType,
                new DevicePropertyMetadata(Properties.Resources.Collection_Type,
                    Properties.Resources
                        .The_method_used_to_collect_GNSS_positions_for_a_plot_),
                new DevicePropertyValueMetadata(new GnssCollectionTypeFormatter()))
            .AsDiagnostic(deviceDiagnosticsGroup)
            .AsSetting(GnssModule.SettingsGroup);

        RegisterProperty(() => AdditionalTripAction,
                new DevicePropertyMetadata(Properties.Resources.TripAction,
                    Properties.Resources.TripActionDescription),
                new DevicePropertyValueMetadata(
                    new EnumPickListValueFormatter<AdditionalTripAction>(ConvertDisplay)))
            .AsSetting(GnssModule.SettingsGroup);

        RegisterProperty(() => TripOrigin,
                new DevicePropertyMetadata(Properties.Resources.TripOrigin,
                    Properties.Resources.TripOriginDescription),
                new DevicePropertyValueMetadata(
                    new EnumPickListValueFormatter<TripOrigin>(ConvertToDisplay)))
            .AsSetting(GnssModule.SettingsGroup);

        RegisterProperty(() => IsTracking,
            new DevicePropertyMetadata(
                Properties.Resources.Tracking_Plot_Position),
            new DevicePropertyValueMetadata(new YesNoBooleanFormatter())).AsDiagnostic(deviceDiagnosticsGroup);

        // Accepts any int in milliseconds and steps by 10.
        RegisterProperty(() => CommunicationDelay,
                new DevicePropertyMetadata(Properties.Resources.Communication_Delay,
                    Properties.Resources
                        .The_estimated_overhead_involved_in_the_communication_from_the_GNSS_receiver_to_this_computer___Used_to_attempt_to_adjust_positions_to_real_time_),
                new DevicePropertyValueMetadata(
                    new NumericPropertyValueValidator(int.MinValue, int.MaxValue) { IncrementSize = 10 },
                    new NumericValueFormatter(), new DevicePropertyUnits(Unit.Milliseconds)))
            .AsSetting(GnssModule.SettingsGroup)
            .AsDiagnostic(deviceDiagnosticsGroup);

        RegisterProperty(() => PPSEnabled,
            new DevicePropertyMetadata(Properties.Resources.PPS_Enabled,
                Properties.Resources
                    .Enables_or_disables_processing_of_PPS__Pulse_per_second__signals_on_the_CDC_pin_of_the_serial_port___If_a_PPS_is_provided_by_the_receiver_and_this_is_enabled_the_Communication_Delay_should_be_close_to_0_ms_),
            new DevicePropertyValueMetadata(new YesNoBooleanFormatter()));
    }

    /// <summary>
    /// Shows the port detection dialog and applies its result once it is hidden.
    /// </summary>
    private async Task ShowPortDetectionLightbox()
    {
        var message = await GNSSPortDetectionViewModel.Show();
        message.AfterHidden(async m => await WhenPortDetectionHides(m));
    }

    private void StoreSettings()
    {
        Manager.StoreSettings(this, SettingsFileName);
    }

    /// <summary>
    /// Runs as async void; a null template is ignored. Driven tracks are deleted when any
    /// repetitive custom trait dates from yesterday.
    /// </summary>
    private async void TemplateContextOnTemplateChanged(object? sender, TemplateChangedEventArgs e)
    {
        if (e.Template == null)
        {
            return;
        }

        await e.HandleAsync(async () =>
        {
            var mapStorageAccess = Services.GetRequiredService<IMapStorageAccess>();

            if (await DrivenTrack.AreAnyRepetitiveTraitsFromYesterday(mapStorageAccess, e.Template.CustomTraits))
            {
                Logger.LogInformation(
                    "Deleting driven tracks because there are repetitive traits from yesterday");
                await DrivenTrack.DeleteDrivenTracks(Services.GetRequiredService<IMapStorageAccess>());
            }
        });
    }

    /// <summary>
    /// Enabling starts the tracker, or warns when no tracker can be chosen, and then notifies the
    /// manager; disabling only stops the tracker.
    /// </summary>
    private void WhenCollectionEnabledChanges(object? sender, CollectionEnabledChangedArgs e)
    {
        if (e.NewValue)
        {
            if (PlotPositionTracker == null)
            {
                Logger.LogWarning("No plot position tracker selected when collection enabled");
                ToastNotificationPost.SendWarning("GNSS Plot tracking is not enabled because collection type has not be set in settings.", "No GNSS Collection Type");
            }
            else
            {
                PlotPositionTracker.Start();
            }

            Manager.OnCollectionEnableChange(e);
        }
        else
        {
            PlotPositionTracker?.Stop();
        }
    }

    /// <summary>
    /// Thrown from inside the handler, so it surfaces where the module raises Error during Enable.
    /// </summary>
    private void WhenConnectionErrorOcurrs(object? sender, GnssDeviceErrorEventArgs e)
    {
        throw new DeviceEnableException(Properties.Resources.Failed_to_connect_to_GNSS_device___Ensure_port_and_baudrate_is_configured_correctly_,
            e.Exception);
    }

    /// <summary>
    /// Ignored while not enabled. The toast shows only for an unrequested disconnect, after which
    /// the device disables itself.
    /// </summary>
    private async void WhenGnssModuleDisables(object? sender, AsyncEventArgs e)
    {
        Logger.LogDebug("Received GNSS module disabled event");

        if (!IsEnabled)
        {
            return;
        }

        if (!_disabling)
        {
            ToastNotificationPost.SendWarning("GNSS device disconnected", "GNSS Disconnected");
        }

        await e.HandleAsync(async () => await Disable(true));
    }

    /// <summary>
    /// Copies the tracker's started state into the registered IsTracking property so diagnostics
    /// show it.
    /// </summary>
    private void WhenPlotPositionTrackerStarts(object? sender, EventArgs e)
    {
        if (PlotPositionTracker != null)
        {
            SetPropertyValue(() => IsTracking, PlotPositionTracker.IsStarted);
        }
    }

    /// <summary>
    /// Applies the detected port only when the name is not blank and the baud rate is positive.
    /// Settings are stored before enabling, and Enable runs on the thread pool without waiting.
    /// </summary>
    private Task WhenPortDetectionHides(GNSSPortDetectionMessage message)
    {
        if (!string.IsNullOrWhiteSpace(message.PortName) && message.BaudRate > 0)
        {
            GnssModule.BaudRate = message.BaudRate;
            GnssModule.PortName = message.PortName;

            StoreSettings();

            var task = Task.Run(async () => await Enable());
            task.SafeFireAndForget();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Renames data sources and their dependencies with the collector's verbage. It stops early if
    /// the event is handled, the device is disabled, the parent is not an ICollectionInfo, or the
    /// verbage is Harvest.
    /// </summary>
    private void WhenCustomizeTrait(object? sender, DevicePropertyTraitCustomizationEventArgs e)
    {
        if (e.Handled || !IsEnabled)
        {
            return;
        }

        if (AttachedParent is not ICollectionInfo collectionInfo)
        {
            return;
        }

        if (collectionInfo.CollectionVerbage == ELBELIA.Devices.Properties.Resource.Harvest)
        {
            return;
        }

        // Example: verbage V and a data source named Position give the name "V Position". The
        // repetitive flag is combined with OR, so it is never cleared.
        var isRepetitive = (collectionInfo as ITraitRepetitionAware)?.AreAllTraitsRepetitive ?? false;

        foreach (var dataSource in DataSources)
        {
            if (dataSource.Equals(e.DeviceProperty))
            {
                e.Handled = true;
                e.DisplayName = $"{collectionInfo.CollectionVerbage} {dataSource.DisplayName}";
                e.Name = $"{collectionInfo.CollectionVerbage} {dataSource.Name}";
                e.IsRepetitive |= isRepetitive;
                return;
            }

            if (dataSource.Dependencies == null)
            {
                continue;
            }

            foreach (var dependency in dataSource.Dependencies)
            {
                if (dependency.Equals(e.DeviceProperty))
                {
                    e.Handled = true;
                    e.DisplayName = $"{collectionInfo.CollectionVerbage} {dependency.DisplayName}";
                    e.Name = $"{collectionInfo.CollectionVerbage} {dependency.Name}";
                    e.IsRepetitive |= isRepetitive;
                    return;
                }
            }
        }
    }
}
