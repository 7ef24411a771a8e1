/*
 * Adds an actuator diagnostics page. It derives from DiagnosticViewProvider and fixes the page's
 * name, icon and sort order. CreateView builds an ActuatorControlsView and binds to it a new
 * ActuatorControlsViewModel. That view model receives the stored plot collector, actuators,
 * dispatcher and navigator manager, plus a logger made from the factory.
 */
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices;
using ELBELIA.Sprayer.Device.Actuators;
using ELBELIA.Sprayer.ViewModels;
using ELBELIA.Sprayer.Views;
using Microsoft.Extensions.Logging;
using DorneBex.Mvvm;
using System;
using System.Collections.Generic;
using DorneBex.Wpf;
using ActuatorControlsViewModel = ELBELIA.Sprayer.ViewModels.ActuatorControlsViewModel;

namespace ELBELIA.Sprayer;

public class SprayerActuatorDiagnosticsViewProvider : DiagnosticViewProvider
{
    private readonly IEnumerable<ISprayerActuator> _actuators;
    private readonly IAsyncDispatcher _dispatcher;
    private readonly ILoggerFactory _loggerFactory;

    private readonly INavigatorManager _navigatorManager;
    private readonly IPlotCollector _plotCollector;

    public SprayerActuatorDiagnosticsViewProvider(
            IPlotCollector plotCollector,
            IEnumerable<ISprayerActuator> actuators,
            INavigatorManager navigatorManager,
            IViewFactory viewFactory,
            IViewModelLocator viewModelLocator,
            IAsyncDispatcher dispatcher,
            ILoggerFactory loggerFactory
    )
        : base(viewFactory, viewModelLocator, loggerFactory)
    {
        // Only plotCollector, actuators and loggerFactory are null-checked here. dispatcher and
        // navigatorManager are stored as given and passed straight to each view model.
        _plotCollector = plotCollector ?? throw new ArgumentNullException(nameof(plotCollector));
        _actuators = actuators ?? throw new ArgumentNullException(nameof(actuators));
        _dispatcher = dispatcher;
        _navigatorManager = navigatorManager;
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    public override string DisplayName => Resource.DiagnosticsViewModel_CreateCategoriesGridForSelectedDevice_Actuators;
    public override ButtonIcons Icon => ButtonIcons.Sprayer;

    /// <summary>
    /// A plain auto-property with no logic; nothing in this class reads it.
    /// </summary>
    public override bool IsAdvancedEnabled
    {
        get;
        set;
    }

    public override int SortOrder => -1;

    protected override IView CreateView()
    {
        // Every call builds a fresh view and a fresh view model with its own logger, so created
        // views share only the injected services and not any state.
        var view = ViewFactory.CreateView<ActuatorControlsView>();
        var viewModel = new ActuatorControlsViewModel(_plotCollector, _actuators, _dispatcher, _navigatorManager,
            _loggerFactory.CreateLogger<ActuatorControlsViewModel>());
        view.BindViewModel(viewModel);
        return view;
    }
}
