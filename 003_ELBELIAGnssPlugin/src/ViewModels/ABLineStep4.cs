/*
 * Final review step of the AB line wizard: it takes the A and B points captured by the parent
 * wizard, optionally shifts them by the receiver's width and length offsets and by an alley and
 * plot offset, builds one FieldABLine per plot stack, and shows the lines and the A/B markers on a
 * spatial field view. While the step is shown, the user can nudge the whole field with horizontal
 * and vertical offsets, reset the A corner to a live position, or edit dimensions in an embedded
 * ABLineStep1 or FieldLayoutStep1, and each change redraws a preview polygon. Applying an
 * adjustment writes the shifted points and corners back to the parent and loads a fresh instance
 * of this step with offsets turned off. Saving writes map info, the lines and the captured points
 * in one storage transaction, then the field layout file in field-layout mode. Leaving the step
 * prompts while adjustments, dimensions or lines differ from what is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.Properties;
using ELBELIA.Gnss.Plugin.Views;
using SELVEREN.Common.Units;
using SELVEREN.Common.Core.Units;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using GARRINIX.Units;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using Notification = DorneBex.Mvvm.Notification;
using Product = ELBELIA.Alta.Properties;
using ViewModelBase = DorneBex.Mvvm.ViewModel.ViewModelBase;
using DorneBex.Mvvm.Notification;

namespace ELBELIA.Gnss.Plugin.ViewModels;

/// <summary>
///     Reviews AB Line steps.
/// </summary>
public partial class ABLineStep4 : ABLineWizardStep
{
    /// <summary>
    /// Orientation derived once from the parent's A and B corners in the constructor; it picks the
    /// offset rotations and, in ResetAPoint, tells whether the step was built from a bottom-edge A
    /// corner.
    /// </summary>
    private readonly ABLineOrientation _fieldOrientation;

    /// <summary>
    /// Kept so that every step created from here (editors, MoveABLineStep, the rebuilt step and the
    /// restart step) gets the same factory.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// A point exactly as the parent held it at construction, before any receiver or plot offset;
    /// only the offset branch of the constructor assigns it, and SaveOriginalABPoint persists it.
    /// </summary>
    private readonly Point2D _originAPoint;

    /// <summary>
    /// A point after the receiver offset but before the plot offset, or the parent's A point when
    /// offsets are skipped; it is handed back to the parent, drawn as the faded original marker and
    /// written by SaveFieldLayout.
    /// </summary>
    private readonly Point2D _originAPointWithAttachmentOffset;

    /// <summary>
    /// B counterpart of _originAPoint, assigned and persisted the same way.
    /// </summary>
    private readonly Point2D _originBPoint;

    /// <summary>
    /// B counterpart of _originAPointWithAttachmentOffset, with the same three uses.
    /// </summary>
    private readonly Point2D _originBPointWithAttachmentOffset;

    /// <summary>
    /// Step that Back returns to; when null, CanGoBack falls back to the base rule and StartOver
    /// restarts without asking.
    /// </summary>
    private readonly ABLineWizardStep? _previous;

    /// <summary>
    /// Passed on unchanged to the editors and steps this one creates.
    /// </summary>
    private readonly IApplicationSettingsManager _applicationSettingsManager;

    /// <summary>
    /// Supplies the map context, whose map size shapes every line, and the storage read by
    /// OnDisappearing and written by Ok, UpdateMapInfo and SaveOriginalABPoint.
    /// </summary>
    private readonly IMapStorageAccess _mapStorageAccess;


    /// <summary>
    /// Used by CreateView for ABLineStep4View and passed on to created steps.
    /// </summary>
    private readonly IViewFactory _viewFactory;

    /// <summary>
    /// Source of the SpatialFieldViewModel for the Maps view context.
    /// </summary>
    private readonly IViewModelLocator _viewModelLocator;

    /// <summary>
    /// Preview polygon of the field moved by the current offsets or resized by pending dimension
    /// edits; null while no preview is on screen, which also makes ApplyFieldAdjustment return
    /// without doing anything.
    /// </summary>
    private ScreenGeometry<Polygon2D>? _adjustedField;

    /// <summary>
    /// Dimension editor used in field-layout mode; stays null until OnAppeared creates it and is
    /// never created in AB line mode.
    /// </summary>
    private FieldLayoutStep1? _fieldLayoutStep1;

    /// <summary>
    /// Backing field for ABLineStep1, the dimension editor embedded outside field-layout mode.
    /// </summary>
    private ABLineStep1? _abLineStep1;

    /// <summary>
    ///     Initializes a new instance of the <see cref="ABLineStep4" /> class.
    /// </summary>
    /// <param name="previous">Previous AB Line state.</param>
    /// <param name="parent">Parent model.</param>
    /// <param name="applicationSettingsManager">Settings manager.</param>
    /// <param name="mapStorageAccess">Map storage to store field location data.</param>
    /// <param name="viewFactory">View factory.</param>
    /// <param name="viewModelLocator">View model locator.</param>
    /// <param name="loggerFactory">Logger factory.</param>
    /// <param name="applyGnssOffsets">Whether to apply GNSS offsets or not when creating the AB Line.</param>
    /// <exception cref="ArgumentNullException">Thrown if parameter is null.</exception>
    public ABLineStep4(ABLineWizardStep? previous,
                       FieldABLineWizardViewModel parent,
                       IApplicationSettingsManager applicationSettingsManager,
                       IMapStorageAccess mapStorageAccess,
                       IViewFactory viewFactory,
                       IViewModelLocator viewModelLocator,
                       ILoggerFactory loggerFactory,
                       bool applyGnssOffsets = true)
        : base(parent, loggerFactory)
    {
        // A null service, except the view factory, throws ArgumentNullException before any point
        // is computed or any geometry is drawn.
        _applicationSettingsManager = applicationSettingsManager ?? throw new ArgumentNullException(nameof(applicationSettingsManager));
        _mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));

        _viewFactory = viewFactory;
        _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        ShowFullScreen = true;
        _previous = previous;

        // Distance and heading come from the parent's points before the offsets below move them,
        // so Distance and each offset rotation describe the captured line; the modulo maps a
        // bearing of 360.0 to 0.
        GeoDistance distance = GeoMath.GetDistance(Parent.APoint, Parent.BPoint);
        double heading = GeoMath.GetBearing(Parent.APoint, Parent.BPoint) % 360;

        // A manually entered A point is taken as given and not moved by receiver offsets.
        if (parent.IsManualAPoint)
        {
            applyGnssOffsets = false;
        }

        // With both receiver offsets effectively zero nothing is shifted, and the plot offset is
        // skipped too; for that reason the zero-offset branch inside ApplyPlotOffset is reached
        // from ResetAPoint, not from here.
        if (Math.Abs(GnssDevice.Manager.WidthOffset) < double.Epsilon && Math.Abs(GnssDevice.Manager.LengthOffset) < double.Epsilon)
        {
            applyGnssOffsets = false;
        }

        // Unit labels are set in every case, even when the offset panel stays hidden.
        LeftRightOffsetUnits = DevicePropertyFormatter.ConvertToDisplayUnitsShort(GnssDevice.Manager.WidthOffsetProperty.DevicePropertyUnits);
        FrontBackOffsetUnits = DevicePropertyFormatter.ConvertToDisplayUnitsShort(GnssDevice.Manager.LengthOffsetProperty.DevicePropertyUnits);

        // For a valid corner exactly one flag is true; the corner distance and bearing chains test
        // three of them and treat anything else as bottom right.
        IsTopLeft = Parent.ACorner == FieldCorner.TopLeft;
        IsTopRight = Parent.ACorner == FieldCorner.TopRight;
        IsBottomLeft = Parent.ACorner == FieldCorner.BottomLeft;
        IsBottomRight = Parent.ACorner == FieldCorner.BottomRight;

        // Only adjacent corner pairs have an orientation; equal or diagonal A and B corners throw
        // ArgumentOutOfRangeException. E.g. A = BottomLeft with B = TopLeft gives
        // BottomLeftToTopLeft.
        _fieldOrientation = Parent.ACorner switch
        {
            FieldCorner.TopLeft when Parent.BCorner == FieldCorner.TopRight => ABLineOrientation.TopLeftToTopRight,
            FieldCorner.TopLeft when Parent.BCorner == FieldCorner.BottomLeft => ABLineOrientation.TopLeftToBottomLeft,
            FieldCorner.TopRight when Parent.BCorner == FieldCorner.BottomRight => ABLineOrientation.TopRightToBottomRight,
            FieldCorner.TopRight when Parent.BCorner == FieldCorner.TopLeft => ABLineOrientation.TopRightToTopLeft,
            FieldCorner.BottomLeft when Parent.BCorner == FieldCorner.BottomRight => ABLineOrientation.BottomLeftToBottomRight,
            FieldCorner.BottomLeft when Parent.BCorner == FieldCorner.TopLeft => ABLineOrientation.BottomLeftToTopLeft,
            FieldCorner.BottomRight when Parent.BCorner == FieldCorner.BottomLeft => ABLineOrientation.BottomRightToBottomLeft,
            FieldCorner.BottomRight when Parent.BCorner == FieldCorner.TopRight => ABLineOrientation.BottomRightToTopRight,
            _ => throw new ArgumentOutOfRangeException()
        };

        // The rotation for ApplyOffset depends on which edge the line follows: top and bottom edge
        // lines use heading + 90 or + 270, side lines use the heading itself. E.g.
        // BottomLeftToBottomRight at heading 80 gives 170, and TopRightToTopLeft at heading 260
        // gives (260 + 270) % 360 = 170.
        if (applyGnssOffsets)
        {
            // Apply offsets
            double offsetRotation = _fieldOrientation switch
            {
                ABLineOrientation.BottomLeftToBottomRight => (heading + 90) % 360,
                ABLineOrientation.BottomLeftToTopLeft => heading,
                ABLineOrientation.TopRightToTopLeft => (heading + 270) % 360,
                ABLineOrientation.TopRightToBottomRight => heading,
                ABLineOrientation.TopLeftToBottomLeft => heading,
                ABLineOrientation.TopLeftToTopRight => (heading + 90) % 360,
                ABLineOrientation.BottomRightToBottomLeft => (heading + 270) % 360,
                ABLineOrientation.BottomRightToTopRight => heading,
                _ => throw new ArgumentOutOfRangeException()
            };

            // The raw captured points, kept only for SaveOriginalABPoint.
            _originAPoint = Parent.APoint;
            _originBPoint = Parent.BPoint;
            // Both ends get the same width offset, length offset, first-observer offset and
            // rotation, so A and B are shifted the same way.
            _originAPointWithAttachmentOffset = GnssAttachment.ApplyOffset(Parent.APoint, new UnitValue(GnssDevice.Manager.WidthOffset, GnssDevice.Manager.WidthOffsetProperty.UnitValue.Units),
                GnssDevice.Manager.LengthOffsetProperty.UnitValue, GnssDevice.Manager.GetObserverOffset(observer: 1), offsetRotation);
            _originBPointWithAttachmentOffset = GnssAttachment.ApplyOffset(Parent.BPoint, new UnitValue(GnssDevice.Manager.WidthOffset, GnssDevice.Manager.WidthOffsetProperty.UnitValue.Units),
                GnssDevice.Manager.LengthOffsetProperty.UnitValue, GnssDevice.Manager.GetObserverOffset(observer: 1), offsetRotation);

            // The displayed values are converted into the display units whose labels were set
            // above.
            LeftRightOffset = DevicePropertyFormatter.GetConvertedValueInDisplayUnits(GnssDevice.Manager.WidthOffsetProperty.DevicePropertyUnits, GnssDevice.Manager.CenterWidthOffset);
            FrontBackOffset = DevicePropertyFormatter.GetConvertedValueInDisplayUnits(GnssDevice.Manager.LengthOffsetProperty.DevicePropertyUnits, GnssDevice.Manager.LengthOffset);

            // The offset panel becomes visible only on this path; the plot offset then moves the
            // receiver-offset points, so APoint and BPoint can differ from what the parent
            // receives below.
            ShowOffsets = true;

            // Apply Plot Length offset as well
            (APoint, BPoint) = ApplyPlotOffset(_fieldOrientation, _originAPointWithAttachmentOffset, _originBPointWithAttachmentOffset, heading, Parent.PlotDimensions, _mapStorageAccess.MapContext!.MapSize);
        }
        else
        {
            // Without offsets, the displayed points, the offset points and the parent's points are
            // the same, so no original markers are drawn further down.
            APoint = _originAPointWithAttachmentOffset = parent.APoint;
            BPoint = _originBPointWithAttachmentOffset = parent.BPoint;
        }

        // Parent receives only the receiver-offset points, without the plot offset.
        // ApplyFieldAdjustment starts from APoint and BPoint, and the rebuilt step skips offsets,
        // so the plot offset is not stacked twice.
        Parent.APoint = _originAPointWithAttachmentOffset;
        Parent.BPoint = _originBPointWithAttachmentOffset;

        // The root line spans every range and row of the map; CreateStackedPlotAbLines returns it
        // alone or splits it into one line per stack.
        FieldABLine root = new FieldABLine(APoint, BPoint, _fieldOrientation, _mapStorageAccess.MapContext!.MapSize.RangesDeep, _mapStorageAccess.MapContext!.MapSize.RowsWide);
        ABLines = CreateStackedPlotAbLines(root, _mapStorageAccess.MapContext!.MapSize, Parent.PlotDimensions, Parent.StackedPlotsConfiguration);


        // The field view is initialised with all stacked lines, so the preview draws every stack,
        // and ABLines[0] is the line used for bearings from here on.
        FieldViewModel = _viewModelLocator.GetViewModel<SpatialFieldViewModel>(MirusViewContext.Maps);
        FieldViewModel.InitializeField(ABLines, Parent.PlotDimensions,_mapStorageAccess.MapContext!.MapSize);

        // No longer than 360 degrees
        Bearing = Math.Round(ABLines[0].ABLineBearing, 3) % 360;

        // GeoDistance keeps the captured distance as measured; Distance and DistanceUnits express
        // that same distance with the same display setting, so the number and its label match.
        GeoDistance = distance;

        Distance = GeoDistanceValueFormatter.GetValue(distance, DevicePropertyFormatter.DisplayUnits);
        DistanceUnits = GeoDistanceValueFormatter.GetUnit(distance, DevicePropertyFormatter.DisplayUnits).ToShortString();

        // Faded original markers appear only outside field-layout mode and only for a point the
        // plot offset actually moved.
        if (!IsFieldLayout)
        {
            if (_originAPointWithAttachmentOffset != APoint)
            {
                // Each moved point gets two geometries at the same spot: a half-transparent
                // waypoint and a label-only geometry; green marks A.
                FieldViewModel.OnScreenGeometries.Add(new ScreenGeometry<Point2D>(_originAPointWithAttachmentOffset)
                {
                    Fill = System.Windows.Media.Brushes.LimeGreen,
                    Stroke = System.Windows.Media.Brushes.DarkGreen,
                    Opacity = 0.5,
                    StrokeThickness = 1,
                    GeometryDisplayType = GeometryDisplayType.Waypoint
                });
                FieldViewModel.OnScreenGeometries.Add(new ScreenGeometry<Point2D>(_originAPointWithAttachmentOffset)
                {
                    Fill = System.Windows.Media.Brushes.DarkGreen,
                    Stroke = System.Windows.Media.Brushes.DarkGreen,
                    Opacity = 0.7,
                    StrokeThickness = 1,
                    GeometryDisplayType = GeometryDisplayType.LabelOnly,
                    LabelAlignment = Alignment.Right,
                    Label = Resources.Original
                });
            }

            if (_originBPointWithAttachmentOffset != BPoint)
            {
                // Red pair for B, built the same way as the A markers.
                FieldViewModel.OnScreenGeometries.Add(new ScreenGeometry<Point2D>(_originBPointWithAttachmentOffset)
                {
                    Fill = System.Windows.Media.Brushes.OrangeRed,
                    Stroke = System.Windows.Media.Brushes.DarkRed,
                    Opacity = 0.5,
                    StrokeThickness = 1,
                    GeometryDisplayType = GeometryDisplayType.Waypoint
                });
                FieldViewModel.OnScreenGeometries.Add(new ScreenGeometry<Point2D>(_originBPointWithAttachmentOffset)
                {
                    Fill = System.Windows.Media.Brushes.DarkRed,
                    Stroke = System.Windows.Media.Brushes.DarkRed,
                    Opacity = 0.7,
                    StrokeThickness = 1,
                    GeometryDisplayType = GeometryDisplayType.LabelOnly,
                    LabelAlignment = Alignment.Right,
                    Label = Resources.Original
                });
            }
        }

        // The points the lines actually use are drawn fully opaque in every mode, A green and B
        // red, after any original markers.
        FieldViewModel.OnScreenGeometries.Add(new ScreenGeometry<Point2D>(APoint)
        {
            Fill = System.Windows.Media.Brushes.LimeGreen,
            Stroke = System.Windows.Media.Brushes.DarkGreen,
            Opacity = 1,
            StrokeThickness = 1,
            GeometryDisplayType = GeometryDisplayType.Waypoint
        });
        FieldViewModel.OnScreenGeometries.Add(new ScreenGeometry<Point2D>(BPoint)
        {
            Fill = System.Windows.Media.Brushes.OrangeRed,
            Stroke = System.Windows.Media.Brushes.DarkRed,
            Opacity = 1,
            StrokeThickness = 1,
            GeometryDisplayType = GeometryDisplayType.Waypoint
        });

        // Subscription is removed in Dispose; each fix re-raises the corner distance and bearing
        // bindings.
        GnssDevice.GnssModule.GnssPositionReceived += WhenPositionChanges;
    }

    /// <inheritdoc />
    public override async Task OnAppeared(FieldABLineWizardMessage message)
    {
        // Base handling runs first, then the field view is told it appeared before any editor is
        // created.
        await base.OnAppeared(message).ConfigureAwait(false);

        await FieldViewModel.OnAppeared(new SpatialFieldMessage()).ConfigureAwait(false);

        // Only one dimension editor is created per call: FieldLayoutStep1 with the stored map
        // description as header in field-layout mode, ABLineStep1 otherwise.
        if (IsFieldLayout)
        {
            await CreateFieldLayoutStep1().ConfigureAwait(false);
            MapInfo info = await _mapStorageAccess.CachedStorage.GetMapInfo().ConfigureAwait(false);
            Header = info.Description;
        }
        else
        {
            await CreateABLineStep1().ConfigureAwait(false);
        }
    }

    /// <summary>
    ///     Gets the AB lines of the field.
    /// </summary>
    public FieldABLine[] ABLines { get; }

    /// <summary>
    ///     Gets the step that allows the user to modify the A/B points.
    /// </summary>
    public ABLineStep1? ABLineStep1
    {
        get
        {
            return _abLineStep1;
        }
        private set
        {
            // SetProperty raises change notification, so the view picks up the editor once
            // OnAppeared assigns it.
            SetProperty(ref _abLineStep1, value);
        }
    }

    /// <summary>
    ///     Gets the A point for the field.
    /// </summary>
    public Point2D APoint { get; }

    /// <summary>
    ///     Gets the bearing of the A to B points.
    /// </summary>
    public double Bearing { get; }

    /// <summary>
    ///     Gets the bearing to a corner.
    /// </summary>
    public string? BearingToCorner
    {
        get
        {
            // Null until the field view holds both a field and a last position.
            if (FieldCreator is null || FieldViewModel.LastPosition is null)
            {
                return null;
            }

            // Bearing from the last position to the A corner of the first region, formatted with
            // no decimals, e.g. 87.6 shows as "88".
            return IsTopLeft ? GeoMath.GetBearing(FieldViewModel.LastPosition, FieldCreator.Regions[0].TopLeft).ToString("N0")
                       : IsTopRight ? GeoMath.GetBearing(FieldViewModel.LastPosition, FieldCreator.Regions[0].TopRight).ToString("N0")
                           : IsBottomLeft ? GeoMath.GetBearing(FieldViewModel.LastPosition, FieldCreator.Regions[0].BottomLeft).ToString("N0") : GeoMath.GetBearing(FieldViewModel.LastPosition, FieldCreator.Regions[0].BottomRight).ToString("N0");
        }
    }

    /// <summary>
    ///     Gets the B point for the field.
    /// </summary>
    public Point2D BPoint { get; }

    /// <summary>
    ///     Gets the distance between points.
    /// </summary>
    public double Distance { get; }

    /// <summary>
    ///     Gets or sets whether to expand the A point info.
    /// </summary>
    [ObservableProperty]
    private bool _expandAPointInfo = true;

    /// <summary>
    ///     Gets or sets whether to expand the field adjustment step.
    /// </summary>
    [ObservableProperty]
    private bool _expandFieldAdjustment;

    /// <summary>
    ///     Gets or sets whether to expand the field dimensions step.
    /// </summary>
    [ObservableProperty]
    private bool _expandFieldDimensions;

    /// <summary>
    ///     Gets the distance to a corner.
    /// </summary>
    public string? DistanceToCorner
    {
        get
        {
            // Same null rule and corner choice as BearingToCorner, with the text from
            // SpatialFieldViewModel.GetDisplayDistance; WhenPositionChanges and the corner flags
            // refresh both.
            if (FieldCreator is null || FieldViewModel.LastPosition is null)
            {
                return null;
            }

            return IsTopLeft ? SpatialFieldViewModel.GetDisplayDistance(FieldViewModel.LastPosition, FieldCreator.Regions[0].TopLeft)
                       : IsTopRight ? SpatialFieldViewModel.GetDisplayDistance(FieldViewModel.LastPosition, FieldCreator.Regions[0].TopRight)
                           : IsBottomLeft ? SpatialFieldViewModel.GetDisplayDistance(FieldViewModel.LastPosition, FieldCreator.Regions[0].BottomLeft) : SpatialFieldViewModel.GetDisplayDistance(FieldViewModel.LastPosition, FieldCreator.Regions[0].BottomRight);
        }
    }

    /// <summary>
    ///     Gets the distance units.
    /// </summary>
    public string DistanceUnits { get; }

    /// <summary>
    ///     Gets the field from the ViewModel.
    /// </summary>
    public FieldCreator? FieldCreator
    {
        get
        {
            // Read through on each access, so it follows the field the view-model currently holds.
            return FieldViewModel.FieldCreator;
        }
    }

    /// <summary>
    ///     Gets the field view-model.
    /// </summary>
    public SpatialFieldViewModel FieldViewModel { get; }

    /// <summary>
    ///     Gets or sets the first step distance as a geographic distance that holds the distance and units.
    /// </summary>
    public GeoDistance GeoDistance { get; set; }

    /// <summary>
    ///     Gets whether there are any field adjustments.
    /// </summary>
    public bool HasFieldAdjustment
    {
        get
        {
            // float.Epsilon as tolerance means practically any non-zero offset counts, e.g. 0.1 or
            // -0.5; this flag gates Save, CanSelectOk and the first unsaved prompt.
            return Math.Abs(HorizontalFieldOffset) > float.Epsilon || Math.Abs(VerticalFieldOffset) > float.Epsilon;
        }
    }

    /// <summary>
    ///     Gets or sets the offset in the forward and backward plot direction.
    /// </summary>
    [ObservableProperty]
    private double _frontBackOffset;

    /// <summary>
    ///     Gets or sets the units of the <see cref="FrontBackOffset" />.
    /// </summary>
    [ObservableProperty]
    private string _frontBackOffsetUnits;

    /// <summary>
    ///     Gets or sets the horizontal spatial offset relative to <see cref="Parent" />.<see cref="FieldABLineWizardViewModel.BPoint" />.
    /// </summary>
    [ObservableProperty]
    private double _horizontalFieldOffset;

    /// <summary>
    ///     Gets or sets a value indicating whether <see cref="Parent" />.<see cref="FieldABLineWizardViewModel.ACorner" /> is
    ///     <see cref="FieldCorner.BottomLeft" />.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DistanceToCorner))]
    [NotifyPropertyChangedFor(nameof(BearingToCorner))]
    private bool _isBottomLeft;

    /// <summary>
    ///     Gets or sets a value indicating whether <see cref="Parent" />.<see cref="FieldABLineWizardViewModel.ACorner" /> is
    ///     <see cref="FieldCorner.BottomRight" />.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DistanceToCorner))]
    [NotifyPropertyChangedFor(nameof(BearingToCorner))]
    private bool _isBottomRight;

    /// <summary>
    ///     Gets or sets a value indicating whether <see cref="Parent" />.<see cref="FieldABLineWizardViewModel.ACorner" /> is
    ///     <see cref="FieldCorner.TopLeft" />.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DistanceToCorner))]
    [NotifyPropertyChangedFor(nameof(BearingToCorner))]
    private bool _isTopLeft;

    /// <summary>
    ///     Gets or sets a value indicating whether <see cref="Parent" />.<see cref="FieldABLineWizardViewModel.ACorner" /> is
    ///     <see cref="FieldCorner.TopRight" />.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DistanceToCorner))]
    [NotifyPropertyChangedFor(nameof(BearingToCorner))]
    private bool _isTopRight;

    /// <summary>
    ///     Gets or sets the offset in the left and right plot direction.
    /// </summary>
    [ObservableProperty]
    private double _leftRightOffset;

    /// <summary>
    ///     Gets or sets the units of the <see cref="LeftRightOffset" />.
    /// </summary>
    [ObservableProperty]
    private string _leftRightOffsetUnits;

    /// <summary>
    ///     Gets or sets a value indicating whether to show the <see cref="LeftRightOffset" /> and
    ///     <see cref="FrontBackOffset" />.
    /// </summary>
    [ObservableProperty]
    private bool _showOffsets;

    /// <summary>
    ///     Gets or sets the vertical spatial offset relative to <see cref="Parent" />.<see cref="FieldABLineWizardViewModel.APoint" />.
    /// </summary>
    [ObservableProperty]
    private double _verticalFieldOffset;

    /// <summary>
    ///     Gets the starting range for a stacked plot.
    /// </summary>
    /// <param name="stackNumber">The stack number.</param>
    /// <param name="reverseOrientation">If the range should be reversed or not.</param>
    /// <param name="maxRanges">Max ranges on the map.</param>
    /// <param name="config">The stack plot configuration.</param>
    /// <returns>The first range of the stack.</returns>
    public static int GetStartingRange(int stackNumber, bool reverseOrientation, int maxRanges, StackedPlotsConfiguration config)
    {
        // Reverse order numbers stacks from the far end: with maxRanges 10 and 4 plots per stack,
        // stack 0 starts at 10 - 4 + 1 = 7, stack 1 at 3, and stack 2 gives -1, clamped to 1.
        if (reverseOrientation)
        {
            return Math.Max(maxRanges - ((stackNumber + 1) * config.PlotsPerStack) + 1, 1);
        }

        // Forward order gives 1, 5 and 9 for stacks 0, 1 and 2 at 4 plots per stack.
        return (stackNumber * config.PlotsPerStack) + 1;
    }

    /// <summary>
    ///     Creates a stacked plot AB Lines from the root field.
    /// </summary>
    /// <param name="root">The first AB line.</param>
    /// <param name="mapSize">The map size configuration.</param>
    /// <param name="plotDimensions">The plot dimensions.</param>
    /// <param name="config">The stacked plot configuration.</param>
    /// <returns>One AB line per stack, or only the root when there are no stacked plots.</returns>
    public static FieldABLine[] CreateStackedPlotAbLines(FieldABLine root, MapSize mapSize, PlotDimension plotDimensions, StackedPlotsConfiguration config)
    {
        // Without stacked plots the root is returned as a one-element array.
        if (config.HasStackedPlots)
        {
            // Ceiling division: 10 ranges at 4 plots per stack gives (10 + 3) / 4 = 3 stacks, the
            // last holding 2 ranges; a PlotsPerStack of 0 throws DivideByZeroException.
            int totalStacks = (mapSize.RangesDeep + config.PlotsPerStack - 1) / config.PlotsPerStack;
            FieldABLine[] stackedPlots = new FieldABLine[totalStacks];

            // One stack spans its plots, each with its alley, plus one stack alley: length 5,
            // alley 1, 4 plots and stack alley 2 give (5 + 1) * 4 + 2 = 26, and stack n is moved
            // 26 * n along the bearing.
            double stackLength = ((plotDimensions.Length + plotDimensions.AlleyLength) * config.PlotsPerStack) + config.StackAlleyLength;
            // This relies on the enum order of ABLineOrientation. Orientations strictly between
            // BottomLeftToBottomRight and BottomRightToTopRight (those starting at a top corner)
            // stack top-to-bottom, and the rest stack bottom-to-top.
            double bearing = root.Orientation is > ABLineOrientation.BottomLeftToBottomRight and < ABLineOrientation.BottomRightToTopRight ? root.TopToBottomBearing : root.BottomToTopBearing;

            for (int stackNumber = 0; stackNumber < totalStacks; stackNumber++)
            {
                // Same orientation test as for the bearing: stacks that grow top-to-bottom take
                // their ranges from the far end.
                bool reverseOrientation = root.Orientation is > ABLineOrientation.BottomLeftToBottomRight and < ABLineOrientation.BottomRightToTopRight;
                // The last stack takes what is left, e.g. stack 2 of 10 ranges at 4 per stack gets
                // min(4, 10 - 8) = 2.
                int ranges = Math.Min(config.PlotsPerStack, mapSize.RangesDeep - (config.PlotsPerStack * stackNumber));

                // Both ends move the same distance along the same bearing, so each stack line is
                // the root moved along the stacking direction.
                GnssPosition stackedA = GeoMath.GetDestinationCoordinate(root.PointA, bearing, stackLength * stackNumber);
                GnssPosition stackedB = GeoMath.GetDestinationCoordinate(root.PointB, bearing, stackLength * stackNumber);
                // The start is computed against the root's own RangesDeep, which the constructor
                // built from the map size.
                int startingRange = GetStartingRange(stackNumber, reverseOrientation, root.RangesDeep, config);

                // Every stack starts at row 1 and spans all rows, but only its own ranges.
                stackedPlots[stackNumber] = new FieldABLine(stackedA, stackedB, root.Orientation, startingRange, rowStart: 1, ranges, mapSize.RowsWide);
            }

            return stackedPlots;
        }

        return [root];
    }

    /// <summary>
    ///     Called when the <see cref="Step" /> is disappearing.
    /// </summary>
    /// <param name="message">Message.</param>
    /// <param name="cancelEventArgs">Cancel event arguments.</param>
    public override async Task OnDisappearing(FieldABLineWizardMessage message, System.ComponentModel.CancelEventArgs cancelEventArgs)
    {
        // A cancel from the base step or from the field view ends the method before any prompt or
        // save.
        await base.OnDisappearing(message, cancelEventArgs).ConfigureAwait(false);

        if (cancelEventArgs.Cancel)
        {
            return;
        }

        // The null-forgiving Message relies on the field view having appeared.
        await FieldViewModel.OnDisappearing(FieldViewModel.Message!, cancelEventArgs).ConfigureAwait(false);
        if (cancelEventArgs.Cancel)
        {
            return;
        }

        // Discard sets this flag and Cancel sets the event flag; the Save action does nothing
        // itself, so an answer that sets neither falls through towards Save().
        bool discard = false;
        if (HasFieldAdjustment)
        {
            cancelEventArgs.Cancel = true;
            // The outer task yields an inner task, which is awaited too before the flags are read.
            await await Notification.BlockingUserNotification.ShowWarning(Resources.UnsavedFieldAdjustment, Resources.Unsaved_AB_Line,
                Notification.NotificationAction.NoOp(Resources.Save),
                Notification.NotificationAction.ForAction(() => discard = true, Product.Resource.Discard, closeNotificationOnAction: true),
                Notification.NotificationAction.ForAction(() => cancelEventArgs.Cancel = true, Product.Resource.Cancel_Button_Text, closeNotificationOnAction: true)).ConfigureAwait(false);

            if (cancelEventArgs.Cancel | discard)
            {
                return;
            }
        }
        else if (ABLineStep1?.HasChanges ?? false)
        {
            // Editor dimension edits get their own message but the same three actions.
            await await Notification.BlockingUserNotification.ShowWarning(Resources.UnsavedFieldDimensions, Resources.Unsaved_AB_Line,
                Notification.NotificationAction.NoOp(Resources.Save),
                Notification.NotificationAction.ForAction(() => discard = true, Product.Resource.Discard, closeNotificationOnAction: true),
                Notification.NotificationAction.ForAction(() => cancelEventArgs.Cancel = true, Product.Resource.Cancel_Button_Text, closeNotificationOnAction: true)).ConfigureAwait(false);

            if (cancelEventArgs.Cancel | discard)
            {
                return;
            }
        }
        else
        {
            // No field adjustment, but check if ABLine1 has not been saved - save, discard, and ask user
            PlotDimension dimensions = await  _mapStorageAccess.Storage.GetPlotDimensions().ConfigureAwait(false);
            // Besides editor changes, stored plot dimensions that differ from the parent's also
            // count as unsaved, even with no editor edit.
            if ((ABLineStep1?.HasChanges ?? false) || (_fieldLayoutStep1?.HasChanges ?? false) || !dimensions.Equals(Parent.PlotDimensions))
            {
                await await Notification.BlockingUserNotification.ShowWarning(Resources.UnsavedFieldDimensions, Resources.Unsaved_AB_Line,
                    Notification.NotificationAction.NoOp(Resources.Save),
                    Notification.NotificationAction.ForAction(() => discard = true, Product.Resource.Discard, closeNotificationOnAction: true),
                    Notification.NotificationAction.ForAction(() => cancelEventArgs.Cancel = true, Product.Resource.Cancel_Button_Text, closeNotificationOnAction: true)).ConfigureAwait(false);

                if (cancelEventArgs.Cancel | discard)
                {
                    return;
                }
            }

            // Null from TryGetABLines counts as a mismatch; SequenceEqual compares element by
            // element, so a different stack count or any differing line triggers the prompt, which
            // can follow the dimensions prompt.
            FieldABLine[]? lines = await  _mapStorageAccess.Storage.TryGetABLines();
            // Check if we cannot get current points or they are not equal
            if (lines is null || !lines.SequenceEqual(ABLines))
            {
                await await Notification.BlockingUserNotification.ShowWarning(Resources.The_AB_line_has_not_been_saved__Are_you_sure_you_want_to_close_, Resources.Unsaved_AB_Line,
                    Notification.NotificationAction.NoOp(Resources.Save),
                    Notification.NotificationAction.ForAction(() => discard = true, Product.Resource.Discard, closeNotificationOnAction: true),
                    Notification.NotificationAction.ForAction(() => cancelEventArgs.Cancel = true, Product.Resource.Cancel_Button_Text, closeNotificationOnAction: true)).ConfigureAwait(false);

                if (cancelEventArgs.Cancel | discard)
                {
                    return;
                }
            }
        }

        // Reached when nothing differed or every prompt shown was answered with Save.
        await Save().ConfigureAwait(false);
    }

    /// <summary>
    ///     Saves the AB Line to storage.
    /// </summary>
    public async Task Save()
    {
        // An adjustment is saved by rebuilding: ApplyFieldAdjustment loads a new ABLineStep4 from
        // the shifted points, and that step's Ok writes the lines instead of this one's.
        if (HasFieldAdjustment)
        {
            // This recreates the AB Lines, and steps.
            await ApplyFieldAdjustment().ConfigureAwait(false);

            // Now save this new step.
            ABLineStep4? nextShiftStep = Parent.CurrentStep as ABLineStep4;
            // When the parent's current step is not an ABLineStep4, nothing is written on this
            // path.
            if (nextShiftStep is not null)
            {
                await nextShiftStep.Ok().ConfigureAwait(false);
            }

            return;
        }

        // The editor's dimensions are applied before Ok writes map info and lines.
        if (IsFieldLayout)
        {
            // The null-forgiving operator relies on OnAppeared having created the field-layout
            // editor.
            await _fieldLayoutStep1!.UpdatePlotDimensions().ConfigureAwait(false);
        }
        else
        {
            // Without an embedded editor this call is skipped and Ok still runs.
            ABLineStep1?.UpdateMapInfoFieldDimensions();
        }

        await Ok().ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected override async Task Back()
    {
        // The field view is disposed only after the previous step has been loaded.
        await Parent.LoadStep(_previous!).ConfigureAwait(false);

        // Dispose of this as it is no longer needed.
        FieldViewModel.Dispose();
    }

    /// <inheritdoc />
    protected override bool CanGoBack()
    {
        // Back is allowed whenever a previous step was given, otherwise as the base step decides.
        return _previous is not null || base.CanGoBack();
    }

    /// <inheritdoc />
    protected override bool CanGoNext()
    {
        // Next is never offered as a navigation button; StartOver reaches it directly.
        return false;
    }

    /// <inheritdoc />
    protected override bool CanSelectOk()
    {
        // OK is blocked while any unapplied change exists, an offset or a dimension edit in either
        // editor, so OK only persists the lines as they are shown.
        if (HasFieldAdjustment)
        {
            return false;
        }

        if (ABLineStep1?.HasChanges ?? false)
        {
            return false;
        }

        if (_fieldLayoutStep1?.HasChanges ?? false)
        {
            return false;
        }

        return true;
    }

    /// <inheritdoc />
    protected override Task<IView> CreateView()
    {
        return Task.FromResult<IView>(_viewFactory.CreateView<Views.ABLineStep4View>());
    }

    /// <inheritdoc cref="ViewModelBase.Dispose(bool)" />
    protected override void Dispose(bool disposing)
    {
        // Releases the field view and removes the position handler added in the constructor.
        base.Dispose(disposing);

        FieldViewModel.Dispose();
        GnssDevice.GnssModule.GnssPositionReceived -= WhenPositionChanges;
    }

    /// <inheritdoc />
    protected override async Task Next()
    {
        // Restarts capture with a fresh ABLineStep1 that has no link back to this step.
        await Parent.LoadStep(new ABLineStep1(Parent, _applicationSettingsManager, _mapStorageAccess, _viewFactory, _viewModelLocator, _loggerFactory)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected override async Task Ok()
    {
        // Map info, lines with plot dimensions, and the captured points are written in that order
        // in one transaction; the transaction argument is unused, and the captured points go
        // through CachedStorage.
        await _mapStorageAccess.Storage.DoInTransaction(async _ =>
        {
            await UpdateMapInfo().ConfigureAwait(false);
            await  _mapStorageAccess.Storage.SaveABLines(ABLines, Parent.PlotDimensions).ConfigureAwait(false);
            await SaveOriginalABPoint().ConfigureAwait(false);
        }).ConfigureAwait(false);

        // The field layout file is written after the transaction completes, and only in
        // field-layout mode.
        if (IsFieldLayout)
        {
            await SaveFieldLayout().ConfigureAwait(false);
        }
    }

    /// <summary>
    ///     Applies the edits, and moves to the next step.
    /// </summary>
    [RelayCommand]
    private async Task ApplyFieldAdjustment()
    {
        // No preview means nothing to apply; InvalidateFieldOffsets clears the preview when
        // offsets are zero and no dimension edit is pending.
        if (_adjustedField is null)
        {
            return;
        }

        // Offsets are in the display unit of the length offset property and converted to metres;
        // if that unit were feet, 1.5 would become 0.4572 m.
        Unit displayUnits = DevicePropertyFormatter.GetDisplayUnit(GnssDevice.Manager.LengthOffsetProperty.DevicePropertyUnits);
        UnitValue verticalOffset = new UnitValue(VerticalFieldOffset, displayUnits);
        UnitValue horizontalOffset = new UnitValue(HorizontalFieldOffset, displayUnits);

        // Each point moves vertically along the first line's bottom-to-top bearing, then
        // horizontally along its left-to-right bearing; negative values move down or left.
        Parent.APoint = GeoMath.GetDestinationCoordinate(GeoMath.GetDestinationCoordinate(APoint, ABLines[0].BottomToTopBearing, verticalOffset.ConvertTo(Unit.Meter).ToDouble()), ABLines[0].LeftToRightBearing,
            horizontalOffset.ConvertTo(Unit.Meter).ToDouble());
        // The corners are then restored from the first line's orientation, the inverse of the
        // constructor's mapping, so the rebuilt step keeps this orientation.
        Parent.BPoint = GeoMath.GetDestinationCoordinate(GeoMath.GetDestinationCoordinate(BPoint, ABLines[0].BottomToTopBearing, verticalOffset.ConvertTo(Unit.Meter).ToDouble()), ABLines[0].LeftToRightBearing,
            horizontalOffset.ConvertTo(Unit.Meter).ToDouble());
        (Parent.ACorner, Parent.BCorner) = ABLines[0].Orientation switch
        {
            ABLineOrientation.TopLeftToTopRight => (FieldCorner.TopLeft, FieldCorner.TopRight),
            ABLineOrientation.TopRightToBottomRight => (FieldCorner.TopRight, FieldCorner.BottomRight),
            ABLineOrientation.BottomRightToBottomLeft => (FieldCorner.BottomRight, FieldCorner.BottomLeft),
            ABLineOrientation.BottomLeftToTopLeft => (FieldCorner.BottomLeft, FieldCorner.TopLeft),
            ABLineOrientation.BottomLeftToBottomRight => (FieldCorner.BottomLeft, FieldCorner.BottomRight),
            ABLineOrientation.TopRightToTopLeft => (FieldCorner.TopRight, FieldCorner.TopLeft),
            ABLineOrientation.TopLeftToBottomLeft => (FieldCorner.TopLeft, FieldCorner.BottomLeft),
            ABLineOrientation.BottomRightToTopRight => (FieldCorner.BottomRight, FieldCorner.TopRight),
            _ => throw new ArgumentOutOfRangeException()
        };

        // applyGnssOffsets false keeps the rebuilt constructor from adding receiver or plot
        // offsets to already shifted points, and the fresh ABLineStep1 becomes its previous step.
        await Parent.LoadStep(new ABLineStep4(new ABLineStep1(Parent, _applicationSettingsManager, _mapStorageAccess, _viewFactory, _viewModelLocator, _loggerFactory), // Technically, removing a single step
            Parent, _applicationSettingsManager, _mapStorageAccess, _viewFactory, _viewModelLocator, _loggerFactory, applyGnssOffsets: false)).ConfigureAwait(false);
    }

    /// <summary>
    /// Moves A and B by half the alley length and then, depending on orientation, by half a row
    /// width or by a plot width or length. An alley length of zero or less returns the points
    /// untouched and skips both shifts.
    /// </summary>
    private Tuple<Point2D, Point2D> ApplyPlotOffset(ABLineOrientation orientation, Point2D aPoint, Point2D bPoint, double heading, PlotDimension dimensions, MapSize mapSize)
    {
        double plotOffset = dimensions.AlleyLength;
        if (plotOffset <= 0)
        {
            return new Tuple<Point2D, Point2D>(aPoint, bPoint);
        }

        // Side lines move only A back against the heading, lengthening the line at its start; top
        // and bottom edge lines move both ends sideways at heading + 90 or + 270.
        switch (orientation)
        {
            case ABLineOrientation.TopRightToBottomRight:
                (aPoint, bPoint) = (GeoMath.GetDestinationCoordinate(aPoint, (heading + 180) % 360, plotOffset / 2), bPoint);
                break;
            // E.g. heading 270 with alley 3 moves both points 1.5 along bearing (270 + 90) % 360 =
            // 0.
            case ABLineOrientation.TopRightToTopLeft:
                (aPoint, bPoint) = (GeoMath.GetDestinationCoordinate(aPoint, (heading + 90) % 360, plotOffset / 2), GeoMath.GetDestinationCoordinate(bPoint, (heading + 90) % 360, plotOffset / 2));
                break;
            case ABLineOrientation.BottomRightToBottomLeft:
                (aPoint, bPoint) = (GeoMath.GetDestinationCoordinate(aPoint, (heading + 270) % 360, plotOffset / 2), GeoMath.GetDestinationCoordinate(bPoint, (heading + 270) % 360, plotOffset / 2));
                break;
            case ABLineOrientation.BottomLeftToBottomRight:
                (aPoint, bPoint) = (GeoMath.GetDestinationCoordinate(aPoint, (heading + 90) % 360, plotOffset / 2), GeoMath.GetDestinationCoordinate(bPoint, (heading + 90) % 360, plotOffset / 2));
                break;
            case ABLineOrientation.BottomLeftToTopLeft:
                (aPoint, bPoint) = (GeoMath.GetDestinationCoordinate(aPoint, (heading + 180) % 360, plotOffset / 2), bPoint);
                break;
            case ABLineOrientation.TopLeftToTopRight:
                (aPoint, bPoint) = (GeoMath.GetDestinationCoordinate(aPoint, (heading + 270) % 360, plotOffset / 2), GeoMath.GetDestinationCoordinate(bPoint, (heading + 270) % 360, plotOffset / 2));
                break;
            case ABLineOrientation.BottomRightToTopRight:
                (aPoint, bPoint) = (GeoMath.GetDestinationCoordinate(aPoint, (heading + 180) % 360, plotOffset / 2), bPoint);
                break;
            case ABLineOrientation.TopLeftToBottomLeft:
                (aPoint, bPoint) = (GeoMath.GetDestinationCoordinate(aPoint, (heading + 180) % 360, plotOffset / 2), bPoint);
                break;
            // Any other value is treated like the side lines.
            default:
                (aPoint, bPoint) = (GeoMath.GetDestinationCoordinate(aPoint, (heading + 180) % 360, plotOffset / 2), bPoint);
                break;
        }

        // If the width and length offset is 0, ApplyOffset wont do anything
        if (Math.Abs(GnssDevice.Manager.WidthOffset) < double.Epsilon && Math.Abs(GnssDevice.Manager.LengthOffset) < double.Epsilon)
        {
            // A temporary line from the moved points supplies the sideways bearings. Lines
            // starting on a left corner move right-to-left, those on a right corner left-to-right,
            // each by RowWidth / 2, e.g. 0.375 for a 0.75 row.
            FieldABLine field = new FieldABLine(aPoint, bPoint, orientation, mapSize.RangesDeep, mapSize.RowsWide);
            // Fixed offset of half a row, otherwise the lateral distance is wrong
            (aPoint, bPoint) = (orientation) switch
            {
                ABLineOrientation.BottomLeftToTopLeft or ABLineOrientation.BottomLeftToBottomRight or ABLineOrientation.TopLeftToBottomLeft or ABLineOrientation.TopLeftToTopRight =>
                    (GeoMath.GetDestinationCoordinate(aPoint, field.RightToLeftBearing, dimensions.RowWidth / 2), GeoMath.GetDestinationCoordinate(bPoint, field.RightToLeftBearing, dimensions.RowWidth / 2)),
                ABLineOrientation.TopRightToTopLeft or ABLineOrientation.TopRightToBottomRight or ABLineOrientation.BottomRightToTopRight or ABLineOrientation.BottomRightToBottomLeft =>
                    (GeoMath.GetDestinationCoordinate(aPoint, field.LeftToRightBearing, dimensions.RowWidth / 2), GeoMath.GetDestinationCoordinate(bPoint, field.LeftToRightBearing, dimensions.RowWidth / 2)),
                _ => throw new ArgumentOutOfRangeException(nameof(orientation), orientation, null)
            };
            return new Tuple<Point2D, Point2D>(aPoint, bPoint);
        }

        // With receiver offsets the shift uses a line from the moved points: a sideways move of
        // Width times the observer count, a move of one plot Length top-to-bottom, both, or none.
        // E.g. Width 1.5 with 2 observers moves TopLeftToTopRight 3 right-to-left.
        FieldABLine attached = new FieldABLine(aPoint, bPoint, orientation, mapSize.RangesDeep, mapSize.RowsWide);

        (aPoint, bPoint) = orientation switch
        {
            ABLineOrientation.TopLeftToTopRight => (GeoMath.GetDestinationCoordinate(aPoint, attached.RightToLeftBearing, dimensions.Width * GnssDevice.TotalObservers), GeoMath.GetDestinationCoordinate(bPoint, attached.RightToLeftBearing, dimensions.Width * GnssDevice.TotalObservers)),
            ABLineOrientation.TopRightToBottomRight => (aPoint, bPoint),
            ABLineOrientation.BottomRightToBottomLeft => (GeoMath.GetDestinationCoordinate(aPoint, attached.TopToBottomBearing, dimensions.Length), GeoMath.GetDestinationCoordinate(bPoint, attached.TopToBottomBearing, dimensions.Length)),
            ABLineOrientation.BottomLeftToTopLeft => (aPoint, bPoint),
            ABLineOrientation.BottomLeftToBottomRight => (GeoMath.GetDestinationCoordinate(GeoMath.GetDestinationCoordinate(aPoint, attached.RightToLeftBearing, dimensions.Width * GnssDevice.TotalObservers), attached.TopToBottomBearing, dimensions.Length),
                GeoMath.GetDestinationCoordinate(GeoMath.GetDestinationCoordinate(bPoint, attached.RightToLeftBearing, dimensions.Width * GnssDevice.TotalObservers), attached.TopToBottomBearing, dimensions.Length)),
            ABLineOrientation.TopLeftToBottomLeft => (GeoMath.GetDestinationCoordinate(aPoint, attached.RightToLeftBearing, dimensions.Width * GnssDevice.TotalObservers), GeoMath.GetDestinationCoordinate(bPoint, attached.RightToLeftBearing, dimensions.Width * GnssDevice.TotalObservers)),
            ABLineOrientation.BottomRightToTopRight => (GeoMath.GetDestinationCoordinate(aPoint, attached.LeftToRightBearing, dimensions.Width * GnssDevice.TotalObservers), GeoMath.GetDestinationCoordinate(bPoint, attached.LeftToRightBearing, dimensions.Width * GnssDevice.TotalObservers)),
            ABLineOrientation.TopRightToTopLeft => (aPoint, bPoint),
            _ => throw new ArgumentOutOfRangeException()
        };

        return new Tuple<Point2D, Point2D>(aPoint, bPoint);
    }

    /// <summary>
    ///     Creates <see cref="ABLineStep1" />.
    /// </summary>
    private async Task CreateABLineStep1()
    {
        // The editor is initialised before it is assigned and commands are re-evaluated; its
        // property changes then feed OnStep1PropertyChanged.
        ABLineStep1 step = new ABLineStep1(Parent, _applicationSettingsManager, _mapStorageAccess, _viewFactory, _viewModelLocator, _loggerFactory);

        await step.Initialize().ConfigureAwait(false);
        if (!IsFieldLayout)
        {
            step.PropertyChanged += OnStep1PropertyChanged;
        }

        ABLineStep1 = step;
        // Re-evaluated because the dimension undo and OK checks read the new editor.
        InvalidateCommands();
    }

    /// <summary>
    ///     Creates <see cref="FieldLayoutStep1" />.
    /// </summary>
    private async Task CreateFieldLayoutStep1()
    {
        // The editor starts from the parent's current dimensions, and in this embedding its field
        // name is hidden.
        FieldLayoutStep1 step = new FieldLayoutStep1(Parent, _applicationSettingsManager, _mapStorageAccess, _viewFactory, _viewModelLocator, _loggerFactory);

        await step.Reset(Parent.PlotDimensions).ConfigureAwait(false);
        if (IsFieldLayout)
        {
            step.ShowFieldName = false;
            step.PropertyChanged += OnStep1PropertyChanged;
        }

        // Assigned only after Reset, so the HasChanges checks never see a half-prepared editor.
        _fieldLayoutStep1 = step;
        InvalidateCommands();
    }

    /// <inheritdoc />
    protected override void InvalidateCommands()
    {
        // The adjustment undo command is refreshed together with the base step's commands whenever
        // an editor is created.
        UndoFieldAdjustmentCommand.InvalidateCanExecute();

        base.InvalidateCommands();
    }

    /// <summary>
    ///     Decreases the horizontal field offset by one step.
    /// </summary>
    [RelayCommand]
    private void DecrementHorizontalOffset()
    {
        double offset = HorizontalFieldOffset;
        // A step is 0.1 in metric display and 0.5 otherwise, e.g. metric -0.2 becomes -0.3;
        // setting the property runs InvalidateFieldOffsets through the generated change hook.
        double change = DevicePropertyFormatter.DisplayUnits switch
        {
            Units.Metric => 0.1,
            _ => 0.5,
        };

        HorizontalFieldOffset = offset - change;
    }

    /// <summary>
    ///     Decreases the vertical field offset by one step.
    /// </summary>
    [RelayCommand]
    private void DecrementVerticalOffset()
    {
        double offset = VerticalFieldOffset;
        // Same step sizes as the horizontal buttons, applied to the vertical offset.
        double change = DevicePropertyFormatter.DisplayUnits switch
        {
            Units.Metric => 0.1,
            _ => 0.5,
        };

        VerticalFieldOffset = offset - change;
    }

    /// <summary>
    ///     Increases the horizontal field offset by one step.
    /// </summary>
    [RelayCommand]
    private void IncrementHorizontalOffset()
    {
        double offset = HorizontalFieldOffset;
        // Same step sizes as DecrementHorizontalOffset, added instead of subtracted.
        double change = DevicePropertyFormatter.DisplayUnits switch
        {
            Units.Metric => 0.1,
            _ => 0.5,
        };

        HorizontalFieldOffset = offset + change;
    }

    /// <summary>
    ///     Increases the vertical field offset by one step.
    /// </summary>
    [RelayCommand]
    private void IncrementVerticalOffset()
    {
        double offset = VerticalFieldOffset;
        // Same step sizes, added to the vertical offset.
        double change = DevicePropertyFormatter.DisplayUnits switch
        {
            Units.Metric => 0.1,
            _ => 0.5,
        };

        VerticalFieldOffset = offset + change;
    }

    /// <summary>
    ///     Invalidates the field offsets.
    /// </summary>
    private async Task InvalidateFieldOffsets()
    {
        // Raised first so HasFieldAdjustment bindings follow the offsets even when the method
        // returns early.
        OnPropertyChanged(nameof(HasFieldAdjustment));

        // The null-forgiving operator relies on the field view holding a field.
        FieldCreator fieldCreator = FieldCreator!;

        // Pending editor dimensions go into a temporary FieldCreator that keeps the map size and
        // lines, so the preview shows the edited size before it is saved.
        if (IsFieldLayout)
        {
            PlotDimension? dimensions = _fieldLayoutStep1 is not null && _fieldLayoutStep1.HasChanges
                                            ? await _fieldLayoutStep1.GetPlotDimensions().ConfigureAwait(false)
                                            : null;
            if (dimensions is not null)
            {
                fieldCreator = new FieldCreator(fieldCreator.MapSize, dimensions.Value, GnssDevice.GetStackedPlotInfo(), fieldCreator.FieldABLines);
            }
        }
        else if (ABLineStep1 is not null)
        {
            PlotDimension? dimensions = ABLineStep1.HasChanges ? ABLineStep1.GetPlotDimensions() : null;
            if (dimensions is not null)
            {
                fieldCreator = new FieldCreator(fieldCreator.MapSize, dimensions.Value, GnssDevice.GetStackedPlotInfo(), fieldCreator.FieldABLines);
            }
        }

        List<Point2D> points = [];

        // Invalidate if zeroed out
        if (Math.Abs(HorizontalFieldOffset) < double.Epsilon && Math.Abs(VerticalFieldOffset) < double.Epsilon)
        {
            // Zero offsets still draw a preview while the current mode's editor has pending
            // changes; outside field-layout mode this assumes ABLineStep1 exists.
            bool useDefault = IsFieldLayout || !ABLineStep1!.HasChanges;
            if (IsFieldLayout && _fieldLayoutStep1 is not null && _fieldLayoutStep1.HasChanges)
            {
                useDefault = false;
            }

            if (useDefault)
            {
                // Nothing pending: any existing preview is removed and cleared.
                if (_adjustedField is not null)
                {
                    FieldViewModel.OnScreenGeometries.Remove(_adjustedField);
                    _adjustedField = null;
                }

                return;
            }

            // The unshifted outline comes from the first ring of the field bounds, possibly with
            // edited dimensions.
            foreach (Point2D point in fieldCreator.FieldBounds.Rings[0])
            {
                points.Add(point);
            }
        }
        else
        {
            // Each outline point moves like A and B in ApplyFieldAdjustment, vertical first, then
            // horizontal along the first line's bearings, so the preview matches what applying
            // produces.
            Unit displayUnits = DevicePropertyFormatter.GetDisplayUnit(GnssDevice.Manager.LengthOffsetProperty.DevicePropertyUnits);
            UnitValue verticalOffset = new UnitValue(VerticalFieldOffset, displayUnits);
            UnitValue horizontalOffset = new UnitValue(HorizontalFieldOffset, displayUnits);

            foreach (Point2D point in fieldCreator.FieldBounds.Rings[0])
            {
                GnssPosition position = GeoMath.GetDestinationCoordinate(point, ABLines[0].BottomToTopBearing, verticalOffset.ConvertTo(Unit.Meter).ToDouble());
                position = GeoMath.GetDestinationCoordinate(position, ABLines[0].LeftToRightBearing, horizontalOffset.ConvertTo(Unit.Meter).ToDouble());
                points.Add(position);
            }
        }

        // The polygon is created once and afterwards only its Geometry is replaced, so a single
        // preview stays in OnScreenGeometries.
        Polygon2D adjustedField = new Polygon2D(points);
        if (_adjustedField is null)
        {
            _adjustedField = new ScreenGeometry<Polygon2D>(adjustedField)
            {
                Fill = System.Windows.Media.Brushes.Azure,
                Stroke = System.Windows.Media.Brushes.Blue,
                Opacity = 0.6,
                StrokeThickness = 2
            };

            FieldViewModel.OnScreenGeometries.Add(_adjustedField);
        }
        else
        {
            _adjustedField.Geometry = adjustedField;
        }
    }

    /// <summary>
    ///     Allows the user to move the AB-Line.
    /// </summary>
    [RelayCommand]
    private Task MoveABLine()
    {
        // This step is handed to MoveABLineStep along with the shared services.
        return Parent.LoadStep(new MoveABLineStep(this, _applicationSettingsManager, _mapStorageAccess, _viewFactory, _viewModelLocator, _loggerFactory));
    }

    /// <summary>
    ///     Occurs when a property on <see cref="ABLineStep1" /> changed.
    /// </summary>
    /// <param name="sender">Sender.</param>
    /// <param name="e">Property changed args.</param>
    private void OnStep1PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reset the geometries when the dimensions change.
        if (e.PropertyName!.Contains("Length") || e.PropertyName.Contains("Width") || e.PropertyName.Contains("Change"))
        {
            // Matching is by substring, so any property name containing Length, Width or Change
            // redraws, e.g. PlotLength or HasChanges.
            InvalidateFieldOffsets().SafeFireAndForget();
        }

        // Refreshed on every editor property change, matching or not.
        UndoFieldAdjustmentCommand.InvalidateCanExecute();
    }

    /// <summary>
    ///     Resets the A-Point to the current gnss position without attachment offsets attached.
    /// </summary>
    [RelayCommand]
    private void ResetAPoint()
    {
        // Stored offset coordinates are used only when both are non-zero, built as (longitude,
        // latitude); otherwise the live position, then the last received one.
        Point2D? position1 = !(Math.Abs(GnssDevice.Manager.OffsetLongitude) < float.Epsilon) && !(Math.Abs(GnssDevice.Manager.OffsetLatitude) < float.Epsilon)
                                 ? new Point2D(GnssDevice.Manager.OffsetLongitude, GnssDevice.Manager.OffsetLatitude)
                                 : GnssDevice.GnssModule.Position ?? GnssDevice.GnssModule.LastReceived;
        // With no position at all a warning is shown and the offsets stay unchanged.
        if (position1 is null)
        {
            ToastNotificationPost.SendWarning(Resources.No_position_found_to_reset_corner, Resources.No_Position_Data);
            return;
        }

        Point2D cornerPointA, cornerPointB;
        ABLineOrientation orientation;
        double heading;
        // Only the A corner matters: the line always runs along a side from it to the other corner
        // on that side, e.g. TopLeft to BottomLeft, using the first region's matching bearing as
        // heading.
        if (IsTopLeft)
        {
            cornerPointA = FieldCreator!.Regions[0].TopLeft;
            cornerPointB = FieldCreator.Regions[0].BottomLeft;
            orientation = ABLineOrientation.TopLeftToBottomLeft;
            heading = FieldCreator.Regions[0].ABLine.TopToBottomBearing;
        }
        else if (IsTopRight)
        {
            cornerPointA = FieldCreator!.Regions[0].TopRight;
            cornerPointB = FieldCreator.Regions[0].BottomRight;
            orientation = ABLineOrientation.TopRightToBottomRight;
            heading = FieldCreator.Regions[0].ABLine.TopToBottomBearing;
        }
        else if (IsBottomLeft)
        {
            cornerPointA = FieldCreator!.Regions[0].BottomLeft;
            cornerPointB = FieldCreator.Regions[0].TopLeft;
            orientation = ABLineOrientation.BottomLeftToTopLeft;
            heading = FieldCreator.Regions[0].ABLine.BottomToTopBearing;
        }
        else
        {
            cornerPointA = FieldCreator!.Regions[0].BottomRight;
            cornerPointB = FieldCreator.Regions[0].TopRight;
            orientation = ABLineOrientation.BottomRightToTopRight;
            heading = FieldCreator.Regions[0].ABLine.BottomToTopBearing;
        }

        // B is the B corner moved by the same bearing and distance that lead from the A corner to
        // the position, so the new line is the old side moved onto the position.
        double cornerToPositionBearing = GeoMath.GetBearing(cornerPointA, position1);
        GeoDistance distance = GeoMath.GetDistance(cornerPointA, position1);
        Point2D position2 = GeoMath.GetDestinationCoordinate(cornerPointB, cornerToPositionBearing, distance.Meters);

        // Apply plot offset as well
        (position1, position2) = ApplyPlotOffset(orientation, position1, position2, heading, Parent.PlotDimensions, _mapStorageAccess.MapContext!.MapSize);

        // A temporary field built from this single line supplies the regions to compare with the
        // current field.
        FieldABLine root = new FieldABLine(position1, position2, orientation, _mapStorageAccess.MapContext!.MapSize.RangesDeep, _mapStorageAccess.MapContext!.MapSize.RowsWide);
        FieldCreator bLine = new FieldCreator(_mapStorageAccess.MapContext!.MapSize, Parent.PlotDimensions, Parent.GnssDevice.GetStackedPlotInfo(), [root]);

        // The horizontal error is the cross-track distance of the new bottom-left corner from the
        // current left edge of region 0.
        GeoDistance crossTrackError = GeoMath.GetCrossTrackError(FieldCreator.Regions[0].BottomLeft, FieldCreator.Regions[0].TopLeft, bLine.Regions[0].BottomLeft);

        // isSouth reflects the chosen A corner; wasSouth reflects the orientation this step was
        // built with.
        bool isSouth = IsBottomLeft || IsBottomRight;
        bool wasSouth = _fieldOrientation is ABLineOrientation.BottomLeftToTopLeft or ABLineOrientation.BottomLeftToBottomRight or ABLineOrientation.BottomRightToTopRight or ABLineOrientation.BottomRightToBottomLeft;

        // The first region when both are on the same edge, else the last, e.g. index 2 of 3
        // regions; the vertical error is measured against the bottom edge for a south corner, the
        // top edge otherwise.
        int otherRegion = wasSouth == isSouth ? 0 : FieldCreator.Regions.Length - 1;

        // Compensating for an error that is computed from the wrong AB-Line, as we can assume it is not the first, but the last.
        GeoDistance fieldLengthTrackError = isSouth ? GeoMath.GetCrossTrackError(FieldCreator.Regions[otherRegion].BottomLeft, FieldCreator.Regions[otherRegion].BottomRight, bLine.Regions[0].BottomLeft) : GeoMath.GetCrossTrackError(FieldCreator.Regions[otherRegion].TopLeft, FieldCreator.Regions[otherRegion].TopRight, bLine.Regions[0].TopLeft);

        // Both errors are converted from metres into the display unit and rounded to 3 decimals,
        // the vertical one negated; each changed value triggers a redraw, then the adjustment
        // panel opens.
        Unit displayUnits = DevicePropertyFormatter.GetDisplayUnit(GnssDevice.Manager.LengthOffsetProperty.DevicePropertyUnits);
        HorizontalFieldOffset = Math.Round(UnitConverter.ConvertValue(crossTrackError.Meters, Unit.Meter, displayUnits), 3);
        VerticalFieldOffset = Math.Round(UnitConverter.ConvertValue(-fieldLengthTrackError.Meters, Unit.Meter, displayUnits), 3);
        ExpandFieldAdjustment = true;
    }

    /// <summary>
    ///     Saves the field layout.
    /// </summary>
    private async Task SaveFieldLayout()
    {
        // A progress message is shown for the duration and disposed asynchronously when the method
        // ends.
        await using ProgressMessage? _ = await ProgressMessage.ShowAsync().ConfigureAwait(false);

        // The file is written on a thread-pool thread from the editor's field name, the current
        // field and the receiver-offset A and B points, not the plot-offset ones.
        await Task.Run(() =>
        {
            FieldLayoutKmlFile.SaveFieldLayout(_fieldLayoutStep1!.FieldName, FieldCreator, _originAPointWithAttachmentOffset, _originBPointWithAttachmentOffset);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the captured points through CachedStorage; Ok calls this inside its transaction.
    /// </summary>
    private async Task SaveOriginalABPoint()
    {
        await  _mapStorageAccess.CachedStorage.SaveOriginalCapturedAPoint(_originAPoint).ConfigureAwait(false);
        await  _mapStorageAccess.CachedStorage.SaveOriginalCapturedBPoint(_originBPoint).ConfigureAwait(false);
    }

    /// <summary>
    ///     Starts over the AB line from step 1.
    /// </summary>
    [RelayCommand]
    private async Task StartOver()
    {
        // With a previous step, starting over is confirmed first and Next runs only from the Yes
        // action; No does nothing.
        if (_previous is not null)
        {
            // This isn't just stepping back one step in the app.
            await Notification.UserNotification.ShowWarning(Resources.The_AB_line_has_not_been_saved___Are_you_sure_you_want_to_re_capture_this_AB_line_, Resources.Redo_AB_Line,
                Notification.NotificationAction.ForAction(Next, Product.Resource.Yes), Notification.NotificationAction.NoOp(Product.Resource.No)).ConfigureAwait(false);
            return;
        }

        // Without a previous step there is nothing to lose by restarting, so Next runs directly.
        await Next().ConfigureAwait(false);
    }

    /// <summary>
    ///     Undoes any field adjustments.
    /// </summary>
    [RelayCommand]
    private void UndoFieldAdjustment()
    {
        // This will trigger update geometries.
        HorizontalFieldOffset = 0;
        // Zeroing clears the preview unless a dimension edit is pending, in which case the
        // unshifted edited outline is drawn.
        VerticalFieldOffset = 0;
    }

    private bool CanUndoFieldDimensions()
    {
        // Only the editor of the current mode counts; a missing editor means nothing to undo.
        return IsFieldLayout ? _fieldLayoutStep1?.HasChanges ?? false : ABLineStep1?.HasChanges ?? false;
    }

    /// <summary>
    ///     Undoes field dimension changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndoFieldDimensions))]
    private async Task UndoFieldDimensions()
    {
        // Each editor present is reset: ABLineStep1 by initialising again, FieldLayoutStep1 by
        // Reset without arguments.
        if (ABLineStep1 is not null)
        {
            await ABLineStep1.Initialize().ConfigureAwait(false);
        }

        if (_fieldLayoutStep1 is not null)
        {
            await _fieldLayoutStep1.Reset().ConfigureAwait(false);
        }
    }

    /// <summary>
    ///     Updates the <see cref="MapInfo" /> object with new field dimensions.
    /// </summary>
    private async Task UpdateMapInfo()
    {
        // Stored units differ per field: alley goes from metres to millimetres, width from metres
        // to centimetres, length is stored as is; e.g. alley 1.2 becomes 1200 and width 1.5
        // becomes 150.
        MapInfo mapInfo = await  _mapStorageAccess.Storage.GetMapInfo().ConfigureAwait(false);

        mapInfo.AlleyLength = UnitConverter.ConvertValue(Parent.PlotDimensions.AlleyLength, Unit.Meter, Unit.Millimeter);
        mapInfo.PlotWidth = UnitConverter.ConvertValue(Parent.PlotDimensions.Width, Unit.Meter, Unit.Centimeters);
        mapInfo.PlotLength = Parent.PlotDimensions.Length;

        await  _mapStorageAccess.Storage.UpdateMapInfo(mapInfo).ConfigureAwait(false);
        // Rows per plot and the stacked-plot configuration are stored separately, after the map
        // info update.
        await  _mapStorageAccess.Storage.SaveRowsPerPlot(Parent.PlotDimensions.RowsPerPlot).ConfigureAwait(false);

        await  _mapStorageAccess.Storage.SetStackedPlotsConfiguration(Parent.StackedPlotsConfiguration).ConfigureAwait(false);
    }

    /// <summary>
    ///     Occurs when <see cref="HorizontalFieldOffset" /> changes.
    /// </summary>
    /// <param name="value">The new offset.</param>
    partial void OnHorizontalFieldOffsetChanged(double value)
    {
        // Generated change hook; the redraw is fire-and-forget, so its exceptions are left to
        // SafeFireAndForget instead of reaching the setter.
        InvalidateFieldOffsets().SafeFireAndForget();
    }

    /// <summary>
    ///     Occurs when <see cref="VerticalFieldOffset" /> changes.
    /// </summary>
    /// <param name="value">The new offset.</param>
    partial void OnVerticalFieldOffsetChanged(double value)
    {
        // Same redraw as for the horizontal offset.
        InvalidateFieldOffsets().SafeFireAndForget();
    }

    /// <summary>
    ///     Occurs when the GNSS position changes.
    /// </summary>
    /// <param name="sender">Sender.</param>
    /// <param name="e">Event Args.</param>
    private void WhenPositionChanges(object? sender, GnssPositionReceivedEventArgs e)
    {
        // Both corner bindings are read again on every fix and stay null until the field view has
        // a last position.
        OnPropertyChanged(nameof(DistanceToCorner));
        OnPropertyChanged(nameof(BearingToCorner));
    }
}
