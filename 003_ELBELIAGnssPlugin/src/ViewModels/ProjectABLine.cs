/*
 * Holds the state for one step of a field AB line wizard that projects a line from a given start
 * point. The A point, bearing and two offset distances are observable properties that the step's
 * view can bind to. The constructor seeds the A point from the supplied point and the bearing from
 * the original line. It also measures the original A-to-B distance once, and the unit label is
 * derived from that distance. Going back hands the stored previous step to the parent wizard, and
 * the step's view comes from the view factory.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Gnss.Plugin.Views;
using DorneBex.Core;
using GARRINIX.Geometry;
using GARRINIX.Units;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using DevicePropertyFormatter = ELBELIA.Devices.DeviceProperties.DevicePropertyFormatter;

namespace ELBELIA.Gnss.Plugin.ViewModels;

public partial class ProjectABLine : ABLineWizardStep
{
    /// <summary>
    /// Distance between the original line's A and B points, computed once in the constructor; it is
    /// read only to pick the unit for DistanceUnits.
    /// </summary>
    private readonly GeoDistance _distance;
    private readonly ILoggerFactory _loggerFactory;
    private readonly FieldABLine _originalABLine;
    private readonly IApplicationSettingsManager _applicationSettingsManager;
    private readonly IMapStorageAccess _mapStorageAccess;
    private readonly IViewFactory _viewFactory;
    private readonly IViewModelLocator _viewModelLocator;
    /// <summary>
    /// Step to return to on Back; it may be null, in which case CanGoBack defers to the base rule.
    /// </summary>
    private readonly ABLineWizardStep _previous;

    /// <summary>
    /// The generated properties raise change notifications; the two offsets start at zero because
    /// the constructor does not set them.
    /// </summary>
    [ObservableProperty] private Point2D _aPoint;
    [ObservableProperty] private double _bearing;
    [ObservableProperty] private double _frontBackDistance;
    [ObservableProperty] private double _leftRightDistance;

    public ProjectABLine(ABLineWizardStep previousStep, FieldABLineWizardViewModel parent,
                         Point2D projectFromPoint,
                         FieldABLine originalABLine, IApplicationSettingsManager applicationSettingsManager,
                         IMapStorageAccess mapStorageAccess, IViewFactory viewFactory, IViewModelLocator viewModelLocator,
                         ILoggerFactory loggerFactory) : base(parent, loggerFactory)
    {
        _previous = previousStep;
        APoint = projectFromPoint;
        _originalABLine = originalABLine ?? throw new ArgumentNullException(nameof(originalABLine));
        _applicationSettingsManager =
            applicationSettingsManager ?? throw new ArgumentNullException(nameof(applicationSettingsManager));
        _mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
        _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
        _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        // Both the bearing and the distance read the original line, so the null check on
        // originalABLine must run before them.
        Bearing = _originalABLine.ABLineBearing;
        _distance = GeoMath.GetDistance(originalABLine.PointA, _originalABLine.PointB);
    }

    /// <summary>
    /// The unit depends on the original line length and the current display units, not on the
    /// offsets being edited.
    /// </summary>
    public string DistanceUnits
        => GeoDistanceValueFormatter.GetUnit(_distance, DevicePropertyFormatter.DisplayUnits).ToShortString();

    protected override Task Back()
    {
        // Reuses the step instance stored at construction instead of building a new one.
        return Parent.LoadStep(_previous);
    }

    protected override bool CanGoBack()
    {
        // Going back is always allowed when a previous step exists; otherwise the base class
        // decides.
        return _previous != null ? true : base.CanGoBack();
    }


    protected override Task<IView> CreateView()
    {
        // The view is created synchronously, so it is wrapped in an already completed task.
        var view = _viewFactory.CreateView<ProjectABLineStepView>();
        return Task.FromResult(view);
    }
}
