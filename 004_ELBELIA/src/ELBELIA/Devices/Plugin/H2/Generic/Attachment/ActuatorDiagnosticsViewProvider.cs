/*
 * Supplies the actuator diagnostics view. Each call to CreateView builds a new
 * ActuatorControlsView and a new view model from the plot collector, actuator set and logger
 * factory stored at construction, then binds the two. The title comes from a resource string and
 * the icon is a lightbulb. Sort order 9 puts it just before the Debug provider, which uses 10.
 */
namespace ELBELIA.Devices.Plugin.H2.Generic.Attachment;

using System.ComponentModel;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.Plugin.H2.Generic.Views;
using ELBELIA.Devices.VCG;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;

public class ActuatorDiagnosticsViewProvider : DiagnosticViewProvider
{
    /// <summary>
    /// Kept exactly as it was passed in and handed to every view model this provider creates, so
    /// the view model decides when the sequence is enumerated.
    /// </summary>
    private readonly IEnumerable<IActuator> _actuators;
    private readonly IViewFactory _viewFactory;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IPlotCollector _plotCollector;

    public ActuatorDiagnosticsViewProvider
    (
        IPlotCollector plotCollector,
        IEnumerable<IActuator> actuators,
        IViewFactory viewFactory,
        IViewModelLocator viewModelLocator,
        ILoggerFactory loggerFactory)
     : base(viewFactory, viewModelLocator, loggerFactory)
    {
        // Four of the dependencies throw ArgumentNullException when null. The view model locator
        // goes straight to the base class and is not checked here.
        this._viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
        this._plotCollector = plotCollector ?? throw new ArgumentNullException(nameof(plotCollector));
        this._actuators = actuators ?? throw new ArgumentNullException(nameof(actuators));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    public override string DisplayName => ELBELIA.Alta.Properties.Resource.DiagnosticsViewModel_CreateCategoriesGridForSelectedDevice_Actuators;

    public override ButtonIcons Icon => ButtonIcons.Lightbulb;

    /// <summary>
    /// A plain auto-property: setting it only stores the value and starts nothing in this class.
    /// </summary>
    public override bool IsAdvancedEnabled
    {
        get;
        set;
    }

    public override int SortOrder => 9;

    protected override IView CreateView()
    {
        var view = this._viewFactory.CreateView<ActuatorControlsView>();
        var viewModel = new ActuatorControlsViewModel(this._plotCollector,
            this._actuators,
            this._loggerFactory);

        // Binding happens before the view is returned, so callers always receive a view already
        // wired to its view model.
        view.BindViewModel(viewModel);

        return view;
    }
}
