#nullable enable

using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.Properties;
using ELBELIA.Gnss.Plugin.Views;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using GARRINIX.Units;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin.ViewModels;

/// <summary>
/// A step in the B Point AB line setup wizard.
/// </summary>
public partial class ABLineStep3 : ABLineWizardStep, IAccuracySpeedDetail
{
    private readonly ABLineWizardStep? _previous;
    private readonly IApplicationSettingsManager _applicationSettingsManager;
    private readonly IMapStorageAccess _mapStorageAccess;
    private readonly IViewFactory _viewFactory;
    private readonly IViewModelLocator _viewModelLocator;
    private readonly GeoDistanceValueFormatter _formatter;
    private readonly ILoggerFactory _loggerFactory;
    private readonly Timer _timer;
    private readonly List<GnssPosition> _positionsToAverage = new();
    private bool _averaging;

    /// <summary>
    /// Initializes a new instance of the <see cref="ABLineStep3"/> class.
    /// </summary>
    /// <param name="previous">
    /// The previous step.
    /// </param>
    /// <param name="parent">
    /// The parent wizard.
    /// </param>
    /// <param name="applicationSettingsManager">
    /// Contains settings for the application.
    /// </param>
    /// <param name="mapStorageAccess">
    /// Provides access to map storage.
    /// </param>
    /// <param name="viewFactory">
    /// Creates instances of views.
    /// </param>
    /// <param name="viewModelLocator">
    /// Allows locating of view models.
    /// </param>
    /// <param name="loggerFactory">
    /// A factory for getting <see cref="ILogger"/> instances.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// One of the arguments was <see langword="null"/>.
    /// </exception>
    public ABLineStep3(
        ABLineWizardStep? previous,
        FieldABLineWizardViewModel parent,
        IApplicationSettingsManager applicationSettingsManager,
        IMapStorageAccess mapStorageAccess,
        IViewFactory viewFactory,
        IViewModelLocator viewModelLocator,
        ILoggerFactory loggerFactory)
        : base(parent, loggerFactory)
    {
        _previous = previous;
        _applicationSettingsManager = applicationSettingsManager ?? throw new ArgumentNullException(nameof(applicationSettingsManager));
        _mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
        _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
        _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        AccuracyDetailBrush = SpeedBrush = Brushes.Black;
        // Unsubscribed again in Back and Dispose, so this step stops reacting to fixes once it is
        // left or torn down.
        GnssDevice.GnssModule.GnssPositionReceived += WhenPositionReceived;
        Header = Resources.B_Point_Capture;
        // Ticks once a second, starting after the first second, so the "time ago" text keeps
        // moving between position fixes.
        _timer = new Timer(WhenTimerTicks, null, 1_000, 1_000);
        _formatter = new GeoDistanceValueFormatter();

        // Set the initial selected corner for B Point
        switch (Parent.ACorner)
        {
            // The B corner defaults to a corner next to A's. A's own corner and the corner
            // diagonal to it cannot be chosen. For example, with A at top-left, B starts at
            // bottom-left and only top-right or bottom-left can be picked.
            case FieldCorner.TopLeft:
                TopLeftLabel = "A";
                CanSelectTopLeft = false;
                CanSelectTopRight = true;
                CanSelectBottomLeft = true;
                CanSelectBottomRight = false;
                IsBottomLeft = true;
                break;
            case FieldCorner.TopRight:
                TopRightLabel = "A";
                CanSelectTopLeft = true;
                CanSelectTopRight = false;
                CanSelectBottomLeft = false;
                CanSelectBottomRight = true;
                IsBottomRight = true;
                break;
            case FieldCorner.BottomLeft:
                BottomLeftLabel = "A";
                CanSelectTopLeft = true;
                CanSelectTopRight = false;
                CanSelectBottomLeft = false;
                CanSelectBottomRight = true;
                IsTopLeft = true;
                break;
            // Covers BottomRight and any other FieldCorner value.
            default:
                BottomRightLabel = "A";
                CanSelectTopLeft = false;
                CanSelectTopRight = true;
                CanSelectBottomLeft = true;
                CanSelectBottomRight = false;
                IsTopRight = true;
                break;
        }
    }

    #region Properties

    /// <inheritdoc/>
    [ObservableProperty]
    private string _accuracyDetail;

    /// <inheritdoc/>
    [ObservableProperty]
    private Brush _accuracyDetailBorderBrush;

    /// <inheritdoc/>
    [ObservableProperty]
    private Brush _accuracyDetailBrush;

    /// <inheritdoc/>
    [ObservableProperty]
    private string _accuracyDetailCaption;

    /// <summary>
    /// Gets or sets the averaged capture position.
    /// </summary>
    [ObservableProperty]
    private GnssPosition? _averagedPosition;

    /// <summary>
    /// Gets or sets a value indicating the bearing from corner A.
    /// </summary>
    [ObservableProperty]
    private double _bearingFromA;

    /// <summary>
    /// Gets or sets the bottom left label.
    /// </summary>
    [ObservableProperty]
    private string _bottomLeftLabel;

    /// <summary>
    /// Gets or sets the bottom right label.
    /// </summary>
    [ObservableProperty]
    private string _bottomRightLabel;

    /// <summary>
    /// Gets or sets the current GNSS position.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentSpeed))]
    [NotifyPropertyChangedFor(nameof(CurrentSpeedUnits))]
    private GnssPosition? _currentPosition;

    /// <summary>
    /// Gets or sets a value indicating the distance from corner A.
    /// </summary>
    [ObservableProperty]
    private double _distanceFromA;

    /// <summary>
    /// Gets or sets the distance from a to b units.
    /// </summary>
    [ObservableProperty]
    private string _distanceUnits;

    /// <summary>
    /// Gets or sets a value indicating the bottom left corner is
    /// selected.
    /// </summary>
    [ObservableProperty]
    private bool _isBottomLeft;

    /// <summary>
    /// Gets or sets a value indicating the bottom right corner is
    /// selected.
    /// </summary>
    [ObservableProperty]
    private bool _isBottomRight;

    /// <summary>
    /// Gets or sets a value indicating the top left corner is selected.
    /// </summary>
    [ObservableProperty]
    private bool _isTopLeft;

    /// <summary>
    /// Gets or sets a value indicating the top right corner is selected.
    /// </summary>
    [ObservableProperty]
    private bool _isTopRight;

    /// <summary>
    /// Gets or sets the points to capture for averaging.
    /// </summary>
    [ObservableProperty]
    private int _pointsToAverage = 1;

    /// <summary>
    /// Gets or sets the string that describes the selected corner.
    /// </summary>
    [ObservableProperty]
    private string _selectedCornerDescription;

    /// <summary>
    /// Gets or sets the speed detail brush.
    /// </summary>
    [ObservableProperty]
    private Brush _speedBrush;

    /// <summary>
    /// Gets or sets the GPS speed detail.
    /// </summary>
    [ObservableProperty]
    private string _speedDetail;

    /// <summary>
    /// Gets or sets the speed detail brush.
    /// </summary>
    [ObservableProperty]
    private Brush _speedDetailBrush;

    /// <summary>
    /// Gets or sets the GPS speed detail caption.
    /// </summary>
    [ObservableProperty]
    private string _speedDetailCaption;

    /// <summary>
    /// Gets or sets the top left label.
    /// </summary>
    [ObservableProperty]
    private string _topLeftLabel;

    /// <summary>
    /// Gets or sets the top right label.
    /// </summary>
    [ObservableProperty]
    private string _topRightLabel;

    /// <summary>
    /// Gets a value indicating whether the bottom left corner can be
    /// selected.
    /// </summary>
    public bool CanSelectBottomLeft { get; set; }

    /// <summary>
    /// Gets a value indicating whether the bottom right corner can be
    /// selected.
    /// </summary>
    public bool CanSelectBottomRight { get; set; }

    /// <summary>
    /// Gets a value indicating whether the top left corner can be
    /// selected.
    /// </summary>
    public bool CanSelectTopLeft { get; set; }

    /// <summary>
    /// Gets a value indicating whether the top right corner can be
    /// selected.
    /// </summary>
    public bool CanSelectTopRight { get; set; }

    /// <summary>
    /// Gets the current speed.
    /// </summary>
    public double CurrentSpeed
        => CurrentPosition?.Speed is { } speed
            ? SpeedValueFormatter.GetValue(speed, DevicePropertyFormatter.DisplayUnits)
            : 0;

    /// <summary>
    /// Gets the current speed units.
    /// </summary>
    public string CurrentSpeedUnits
        => CurrentPosition?.Speed is { } speed
            ? SpeedValueFormatter.GetUnit(speed, DevicePropertyFormatter.DisplayUnits).ToShortString()
            : string.Empty;

    /// <summary>
    /// Gets a string describing the distance of the current position
    /// from the captured position.
    /// </summary>
    /// <returns>
    /// A string describing the distance of the current position
    /// from the captured position.
    /// </returns>
    public string? DistanceFromCapture
    {
        get
        {
            // Null until a point has been captured and the receiver has a current position.
            if (AveragedPosition == null || GnssDevice.GnssModule.Position == null)
            {
                return null;
            }

            return _formatter.GetValueAsString(
                GeoMath.GetDistance(GnssDevice.GnssModule.Position, AveragedPosition),
                DevicePropertyFormatter.DisplayUnits);
        }
    }

    /// <summary>
    /// Gets a string describing how long ago the current position was
    /// captured.
    /// </summary>
    /// <returns>
    /// A string describing how long ago the current position was
    /// captured.
    /// </returns>
    public string? TimeAgoCapture
    {
        get
        {
            var timespan = AveragedPosition?.GetElapsedTime();
            // The text is picked by elapsed time: 150 s gives "2 minutes ago", 90 s gives the
            // one-minute text, 30 s gives "30 seconds ago", and anything under 2 s gives "now".
            return timespan == null
                ? null
                : timespan.Value.TotalMinutes >= 2
                    ? string.Format(Resources._0__minutes_ago, (int) timespan.Value.TotalMinutes)
                    : timespan.Value.TotalMinutes >= 1
                        ? Resources._1_minute_ago
                        : timespan.Value.TotalSeconds >= 2
                            ? string.Format(Resources._0__seconds_ago, (int) timespan.Value.TotalSeconds)
                            : Resources.now;
        }
    }

    #endregion Properties

    /// <inheritdoc/>
    protected override Task Back()
    {
        // Detaches before loading the previous step, so this step no longer updates in the
        // background.
        GnssDevice.GnssModule.GnssPositionReceived -= WhenPositionReceived;
        return Parent.LoadStep(_previous);
    }

    /// <inheritdoc/>
    protected override bool CanGoBack()
        => _previous != null || base.CanGoBack();

    /// <inheritdoc/>
    protected override bool CanGoNext()
        => AveragedPosition != null && !_averaging;

    /// <inheritdoc/>
    protected override Task<IView> CreateView()
        => Task.FromResult(_viewFactory.CreateView<ABLineStep3View>());

    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        GnssDevice.GnssModule.GnssPositionReceived -= WhenPositionReceived;
        // Disposing this step also disposes the step before it, so the chain of steps is torn down
        // from the latest one.
        _previous?.Dispose();
        _timer.Dispose();
    }

    /// <inheritdoc/>
    protected override void InvalidateCommands()
    {
        base.InvalidateCommands();
        CapturePointCommand.InvalidateCanExecute();
        ShowManualBearingStepCommand.InvalidateCanExecute();
    }

    /// <inheritdoc/>
    protected override Task Next()
    {
        Parent.BPoint = AveragedPosition;
        // The corner is written to the parent along with the B point so the next step sees both.
        UpdateBCorner();
        // Passes this step as the previous one, so going back from the next step returns here.
        return Parent.LoadStep(new ABLineStep4(this, Parent, _applicationSettingsManager, _mapStorageAccess, _viewFactory, _viewModelLocator, _loggerFactory, true));
    }

    /// <summary>
    /// Capturing again is blocked while an averaged capture is still collecting fixes.
    /// </summary>
    private bool CanCapturePoint()
        => !_averaging;

    [RelayCommand(CanExecute = nameof(CanCapturePoint))]
    private async Task CapturePoint()
    {
        try
        {
            ProgressMessage? msg = null;
            if (PointsToAverage > 1)
            {
                // Set before the progress message is shown so that CanCapturePoint turns the
                // command off and WhenPositionReceived starts collecting fixes.
                _averaging = true;
                msg = await ProgressMessage.ShowAsync(Resources.Averaging);
                // Holds any failure from the averaging run so the progress message is disposed
                // first and the exception is thrown afterwards.
                Exception? ex = default;
                try
                {
                    await Task.Run(async () =>
                    {
                        DateTime start = DateTime.Now;
                        var lastReportTime = DateTime.Now;
                        // Waits until WhenPositionReceived has added PointsToAverage fixes,
                        // polling every 20 ms, so the number of fixes sets how long this takes.
                        while (_positionsToAverage.Count < PointsToAverage)
                        {
                            await Task.Delay(20);
                            // Updates the progress status at most twice a second, although the
                            // loop polls every 20 ms.
                            if ((DateTime.Now - lastReportTime).TotalSeconds > .5)
                            {
                                lastReportTime = DateTime.Now;
                                msg.Status = string.Format(Resources.Averaging__0___1_, _positionsToAverage.Count, PointsToAverage);
                            }

                            // Averaging gives up after 90 seconds without enough fixes. The user
                            // is told, and AveragedPosition keeps whatever value it had before.
                            if ((DateTime.Now - start).TotalSeconds > 90)
                            {
                                UserNotificationPost.SendError(Resources.TimeOutAveraging, Resources.AveragingFailed);
                                return;
                            }
                        }

                        // Averages only the fixes collected while _averaging was set.
                        List<GnssPosition> positions;
                        lock (_positionsToAverage)
                        {
                            positions = new List<GnssPosition>(_positionsToAverage);
                        }

                        AveragedPosition = GnssPosition.Average(positions, true);
                    });
                }
                catch (Exception exc)
                {
                    ex = exc;
                }
                finally
                {
                    // Emptied so the next averaged capture starts with no fixes left over from
                    // this one.
                    lock (_positionsToAverage)
                    {
                        _averaging = false;
                        _positionsToAverage.Clear();
                    }

                    InvalidateCommands();
                }

                if (msg != null)
                {
                    await msg.DisposeAsync();
                }

                if (ex != null)
                {
                    // Rethrows with the original stack trace kept, so the outer handler logs the
                    // real source and shows the capture-failed error.
                    ExceptionDispatchInfo.Capture(ex).Throw();
                }
            }
            else
            {
                // A single-fix capture takes the latest received position, which is null if no fix
                // has arrived yet.
                AveragedPosition = CurrentPosition;
                Parent.BPoint = CurrentPosition;
            }

            // Warns when the receiver was moving faster than 0.25 mph at capture, because a moving
            // fix gives a less exact B point.
            if (AveragedPosition.Speed is { MilesPerHour: > 0.25 })
            {
                await ToastNotification.ShowWarning(Resources.BPointAccuracyWarning, Resources.AccuracyWarning);
            }
        }
        catch (Exception exception)
        {
            Logger.LogError(exception);
            await UserNotification.ShowError(Resources.Capture_Failed, Resources.Capture_Failed);
        }
    }

    /// <summary>
    /// Only a newly selected corner changes the description. A deselected corner still refreshes
    /// BCorner.
    /// </summary>
    private void CornerChanged(bool value, string description)
    {
        if (value)
        {
            SelectedCornerDescription = description;
        }

        UpdateBCorner();
    }

    partial void OnIsBottomLeftChanged(bool value)
        => CornerChanged(value, Resources.Bottom_Left);

    partial void OnIsBottomRightChanged(bool value)
        => CornerChanged(value, Resources.Bottom_Right);

    partial void OnIsTopLeftChanged(bool value)
        => CornerChanged(value, Resources.Top_Left);

    partial void OnIsTopRightChanged(bool value)
        => CornerChanged(value, Resources.Top_Right);

    [RelayCommand]
    private Task ShowManualBearingStep()
        => Parent.LoadStep(new ManualBearingStep(
            this,
            Parent,
            _applicationSettingsManager,
            _mapStorageAccess,
            _viewFactory,
            _viewModelLocator,
            _loggerFactory));

    /// <summary>
    /// Checked in the order top-left, top-right, bottom-left. BottomRight is the result when none
    /// of those is set.
    /// </summary>
    private void UpdateBCorner()
        => Parent.BCorner = IsTopLeft
            ? FieldCorner.TopLeft
            : IsTopRight
                ? FieldCorner.TopRight
                : IsBottomLeft
                    ? FieldCorner.BottomLeft
                    : FieldCorner.BottomRight;

    private void WhenPositionReceived(object? sender, GnssPositionReceivedEventArgs e)
    {
        var distance = GeoMath.GetDistance(Parent.APoint!, e.Position);
        // Keeps the bearing below 360, so a bearing of 360 is shown as 0.
        BearingFromA = GeoMath.GetBearing(Parent.APoint!, e.Position) % 360;
        DistanceFromA = GeoDistanceValueFormatter.GetValue(distance, DevicePropertyFormatter.DisplayUnits);
        DistanceUnits = GeoDistanceValueFormatter.GetUnit(distance, DevicePropertyFormatter.DisplayUnits).ToShortString();
        CurrentPosition = e.Position;
        this.UpdateSpeedAccuracyDetail(GnssDevice.GnssModule);
        lock (_positionsToAverage)
        {
            // Fixes are collected only during an averaged capture. A single-fix capture uses
            // CurrentPosition directly.
            if (_averaging)
            {
                _positionsToAverage.Add(CurrentPosition);
            }
        }

        InvalidateCommands();
        // These computed properties depend on the new fix, so change notifications are raised for
        // them on every position.
        OnPropertyChanged(nameof(DistanceFromCapture));
        OnPropertyChanged(nameof(TimeAgoCapture));
    }

    private void WhenTimerTicks(object? state)
    {
        OnPropertyChanged(nameof(TimeAgoCapture));
    }
}
