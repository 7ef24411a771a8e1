using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.ViewModels;
using DorneBex.Core;
using DorneBex.Core.Timers;
using DorneBex.Mvvm;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Sprayer;

/// <summary>
/// Provide diagnostics for the sprayer device.
/// </summary>
[Injectable(InjectAs.Transient)]
class SprayerDiagnosticsProvider : CustomDiagnosticsProvider
{
    /// <summary>
    /// The sprayer device associated with this diagnostics and the one who
    /// ownes this diagnostics.
    /// </summary>
    private readonly ISprayerDevice _sprayer;

    /// <summary>
    /// Dispatcher handed to the view providers so their view models can marshal work to the UI
    /// thread.
    /// </summary>
    private readonly IAsyncDispatcher _dispatcher;

    /// <summary>
    /// The navigation system that taps into pages in the device.
    /// </summary>
    private readonly INavigatorManager _navigatorManager;

    /// <summary>
    /// A harvest watcher for syncing data
    /// </summary>
    private readonly SprayerHarvestWatcher _harvestWatcher;

    /// <summary>
    /// The timer provider for creating timers.
    /// </summary>
    private readonly ITimerProvider _timerProvider;

    /// <summary>
    /// Represents the factory used to create logger instances.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Constructor.
    /// </summary>
    public SprayerDiagnosticsProvider(
        ISprayerDevice device, 
        INavigatorManager navigatorManager,
        SprayerHarvestWatcher harvestWatcher,
        ITimerProvider timerProvider,
        IViewFactory viewFactory,
        IViewModelLocator viewModelLocator,
        ILoggerFactory loggerFactory,
        IAsyncDispatcher dispatcher) 
        : base(device, viewFactory, viewModelLocator)
    {
        // Only device, harvest watcher and logger factory are null-checked; the other dependencies
        // are passed on as given.
        _sprayer = device ?? throw new ArgumentNullException(nameof(device));
        _dispatcher = dispatcher;
        _navigatorManager = navigatorManager;
        _harvestWatcher = harvestWatcher ?? throw new ArgumentNullException(nameof(harvestWatcher));
        _timerProvider = timerProvider;
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    /// <inheritdoc />
    public override string DisplayName => _sprayer.DisplayName;

    /// <inheritdoc/>
    public override IReadOnlyList<IDiagnosticViewProvider> GetCustomCategoryViews()
    {
        // The actuator view is always offered, whatever the input mode.
        var actuatorViewProvider = new SprayerActuatorDiagnosticsViewProvider(
            _sprayer,
            _sprayer.Actuators,
            _navigatorManager,
            ViewFactory,
            ViewModelLocator,
            _dispatcher,
            _loggerFactory);

        // Only display the sensors option when we know the harvest service is
        // monitoring for sprayer sensor data.
        if(_sprayer.SprayerFirmwareDevice.DigitalInputMode != Devices.VCG.VCG.DigitalInputMode.RawFrequency)
        {
            // Without raw frequency input the sensor view would have no data to show, so only the
            // actuator view is returned.
            return new IDiagnosticViewProvider[] { actuatorViewProvider };
        }

        // The sensor view shares the injected harvest watcher so it reads the same sensor data the
        // harvest flow syncs.
        var sensorsSprayDiagnosticsViewProvider = new SprayerSensorDiagnosticsViewProvider(
            _sprayer,
            _harvestWatcher,
            ViewFactory,
            ViewModelLocator,
            _dispatcher,
            _loggerFactory);

        // Order here is the order the categories appear: actuators first, then sensors.
        return new IDiagnosticViewProvider[] { actuatorViewProvider, sensorsSprayDiagnosticsViewProvider };
    }

    /// <inheritdoc />
    public override IReadOnlyList<IconButtonViewModel> GetDiagnosticsButtons()
    {
        // A new pair of buttons is built on each call, so each caller gets its own timers.
        return new IconButtonViewModel[]
        {
            new PrimeButton(_sprayer, _timerProvider, _loggerFactory),
            new FlushButton(_sprayer, _timerProvider, _loggerFactory),
        };
    }
    
    /// <inheritdoc/>
    public override IReadOnlyDictionary<string, IList<DiagnosticViewProvider>> GetCustomGroupViews()
    {
        // No group diagnostics views are provided.
        return ImmutableDictionary<string, IList<DiagnosticViewProvider>>.Empty; 
    }
}
