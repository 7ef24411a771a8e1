/*
 * Supplies the actuator diagnostics category, shown under a display name from the resources with a
 * hydraulic icon. Each CreateView call asks the view factory for a new ActuatorControlsView,
 * builds a fresh ActuatorControlsViewModel from the services held here, binds the two and records
 * the view model. Dispose then releases every view model recorded this way. The base class
 * receives the view factory, view model locator and logger factory.
 */
#nullable enable

namespace ELBELIA.Cone;

using System;
using System.Collections.Generic;
using ELBELIA.Cone.Device.Actuators;
using ELBELIA.Cone.ViewModels;
using ELBELIA.Cone.Views;
using ELBELIA.Devices;
using DorneBex.Mvvm;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Navigation;
using DorneBex.Wpf;
using ELBELIA.Alta.Properties;
using ActuatorControlsViewModel = ELBELIA.Cone.ViewModels.ActuatorControlsViewModel;

/// <summary>
/// Class ConeActuatorDiagnosticsViewProvider.
/// Implements the <see cref="ELBELIA.Alta.Plugins.DiagnosticViewProvider" />
/// </summary>
/// <seealso cref="ELBELIA.Alta.Plugins.DiagnosticViewProvider" />
public class ConeActuatorDiagnosticsViewProvider : DiagnosticViewProvider
{
    /// <summary>
    /// Handed whole to every view model that CreateView builds, so all views share the same
    /// actuator instances.
    /// </summary>
    private readonly IEnumerable<IPlanterActuator> _actuators;
    private readonly IAsyncDispatcher _dispatcher;
    private readonly ILoggerFactory _loggerFactory;
    private readonly INavigatorManager _navigatorManager;
    private readonly IPlotCollector _plotCollector;
    private readonly IViewFactory _viewFactory;
    /// <summary>
    /// Holds every view model that CreateView has made, so that Dispose can release them; entries
    /// are added but never removed.
    /// </summary>
    private readonly List<ActuatorControlsViewModel> _viewModels = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="ConeActuatorDiagnosticsViewProvider" /> class.
    /// </summary>
    public ConeActuatorDiagnosticsViewProvider(
        IPlotCollector plotCollector,
        IEnumerable<IPlanterActuator> actuators,
        INavigatorManager navigatorManager,
        IViewFactory viewFactory,
        IViewModelLocator viewModelLocator,
        IAsyncDispatcher dispatcher, 
        ILoggerFactory loggerFactory)
        : base(viewFactory, viewModelLocator, loggerFactory)
    {
        _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
        _plotCollector = plotCollector ?? throw new ArgumentNullException(nameof(plotCollector));
        _actuators = actuators ?? throw new ArgumentNullException(nameof(actuators));
        _dispatcher = dispatcher;
        _navigatorManager = navigatorManager;
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    /// <inheritdoc/>
    public override string DisplayName => Resource.DiagnosticsViewModel_CreateCategoriesGridForSelectedDevice_Actuators;

    /// <inheritdoc/>
    public override ButtonIcons Icon => ButtonIcons.Hydraulic;

    /// <inheritdoc/>
    public override bool IsAdvancedEnabled { get; set; }

    /// <inheritdoc/>
    public override int SortOrder => -1;

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // Disposes each recorded view model, whatever the value of disposing.
        foreach (var viewModel in _viewModels)
        {
            viewModel.Dispose();
        }
    }

    /// <inheritdoc/>
    protected override IView CreateView()
    {
        var view = _viewFactory.CreateView<ActuatorControlsView>();
        // A new view model is built on every call rather than resolved, and its logger category
        // comes from the view model type.
        var viewModel = new ActuatorControlsViewModel(_plotCollector, _actuators, _dispatcher, _navigatorManager, _loggerFactory.CreateLogger<ActuatorControlsViewModel>());
        // Recorded before binding, so Dispose can reach it later.
        _viewModels.Add(viewModel);

        view.BindViewModel(viewModel);
        return view;
    }
}
