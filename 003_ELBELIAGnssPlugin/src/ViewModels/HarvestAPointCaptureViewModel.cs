/*
 * Captures a point by averaging a run of GNSS fixes and reports it to listeners. Fixes arrive
 * through the module's position event, whose handler updates the current position, speed and
 * accuracy details. While the averaging flag is set, the handler also appends each fix to a shared
 * buffer. CapturePoint sets that flag, waits until the buffer holds PointsToAverage fixes, and
 * averages them into AveragedPosition. It then raises APointCaptured, after which Ok raises
 * APointAccepted. A one-second timer keeps the elapsed-time text current between fixes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta;
using ELBELIA.Alta.Navigation;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.Properties;
using DorneBex.Core;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using Timer = System.Threading.Timer;

namespace ELBELIA.Gnss.Plugin.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class HarvestAPointCaptureViewModel
  : ViewModelBase, IAccuracySpeedDetail
{
  private readonly GeoDistanceValueFormatter _formatter;
  private readonly IGnssPlugin _plugin;

  private readonly INavigator _navigator;

  /// <summary>
  /// Filled only by the position handler while _averaging is true, and cleared at the start of each
  /// capture, so fixes from an earlier run are never averaged.
  /// </summary>
  private readonly List<GnssPosition>
    _positionsToAverage =
      new List<GnssPosition>();

  private readonly Timer _timer;

  [ObservableProperty] private string _accuracyDetail;

  [ObservableProperty] private Brush _accuracyDetailBorderBrush;

  [ObservableProperty] private Brush _accuracyDetailBrush;

  [ObservableProperty] private string _accuracyDetailCaption;

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(TimeAgoCapture))]
  [NotifyPropertyChangedFor(nameof(DistanceFromCapture))]
  private GnssPosition _averagedPosition;

  /// <summary>
  /// Gates both buffer filling and CanCapturePoint, so a second capture cannot start while one is
  /// still collecting fixes.
  /// </summary>
  private bool _averaging;

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(CurrentSpeed))]
  [NotifyPropertyChangedFor(nameof(CurrentSpeedUnits))]
  private GnssPosition _currentPosition;

  [ObservableProperty] private bool _hasAPoint;

  [ObservableProperty] private Brush _speedBrush;

  [ObservableProperty] private string _speedDetail;

  [ObservableProperty] private Brush _speedDetailBrush;

  [ObservableProperty] private string _speedDetailCaption;

  public HarvestAPointCaptureViewModel(
    IGnssPlugin plugin,
    INavigator navigator,
    ILogger<HarvestAPointCaptureViewModel> logger)
    : base(logger)
  {
    _plugin = plugin
      ?? throw new ArgumentNullException(nameof(plugin));
    _navigator = navigator
      ?? throw new ArgumentNullException(nameof(navigator));

    GnssDevice = _plugin;

    SpeedBrush = AccuracyDetailBrush = Brushes.Black;

    // Subscribed for the view model's lifetime; the handler is removed in Dispose.
    plugin.GnssModule.GnssPositionReceived +=
      WhenGnssPositionReceived;

    // The first tick comes after 1000 ms and then every 1000 ms, so "seconds ago" text advances
    // even when no fix arrives.
    _timer = new Timer(WhenTimerTicks, null, 1000, 1000);

    _formatter = new GeoDistanceValueFormatter();
  }

  [ObservableProperty]
  private int _pointsToAverage = 1;

  /// <summary>
  /// Converts the fix's speed into display units, giving 0.0 when there is no current position or
  /// it has no speed.
  /// </summary>
  public double CurrentSpeed =>
    CurrentPosition?.Speed is { } aSpeed
      ? SpeedValueFormatter.GetValue(
        aSpeed,
        DevicePropertyFormatter.DisplayUnits)
      : 0.0;

  public string CurrentSpeedUnits =>
    CurrentPosition?.Speed is { } aSpeed
      ? SpeedValueFormatter.GetUnit(
          aSpeed,
          DevicePropertyFormatter.DisplayUnits)
        .ToShortString()
      : string.Empty;

  public event EventHandler<APointCapturedEventArgs>
    APointCaptured;

  public event EventHandler<AsyncEventArgs> APointAccepted;

  public string DistanceFromCapture =>
    AveragedPosition is null
    || _plugin.GnssModule.Position is null
      ? null
      : _formatter.GetValueAsString(
        _plugin.GnssModule.Position.DistanceTo(
          AveragedPosition),
        DevicePropertyFormatter.DisplayUnits);

  public bool ShowFieldCornerPicker => false;

  /// <summary>
  /// For 150 s elapsed, TotalMinutes is 2.5, giving the minutes format with 2. For 75 s it gives
  /// the one-minute text, for 5 s the seconds format with 5, and under 2 s it gives "now". It is
  /// null until a point has been averaged.
  /// </summary>
  public string TimeAgoCapture =>
    AveragedPosition?.GetElapsedTime() is { } aElapsedTimeCapture
      ? aElapsedTimeCapture.TotalMinutes
      >= 2
        ? string.Format(
          Resources._0__minutes_ago,
          (int) aElapsedTimeCapture.TotalMinutes)
        : aElapsedTimeCapture.TotalMinutes
          >= 1
          ? Resources._1_minute_ago
          : aElapsedTimeCapture.TotalSeconds
            >= 2
            ? string.Format(
              Resources._0__seconds_ago,
              (int) aElapsedTimeCapture.TotalSeconds)
            : Resources.now
      : null;

  public IGnssPlugin GnssDevice { get; }

  /// <summary>
  /// Needs both the module's position and a fix received by this view model, since averaging and
  /// distance both depend on them.
  /// </summary>
  private bool CanCapturePoint() =>
    !_averaging
    && _plugin.GnssModule.Position is not null
    && CurrentPosition is not null;

  /// <summary>
  /// Ok is enabled once a point has been captured.
  /// </summary>
  public bool CanClickOk() => HasAPoint;

  [RelayCommand(CanExecute = nameof(CanCapturePoint))]
  private async Task CapturePoint()
  {
    var aProgressMessage = new ProgressMessage(
      _navigator,
      Resources.Collecting_Points);

    try
    {
      _averaging = true;

      InvalidateCommands();

      _positionsToAverage.Clear();

      var aStart = DateTime.Now;

      // Polls every 20 ms instead of awaiting fixes; the count grows only through
      // WhenGnssPositionReceived.
      while (_positionsToAverage.Count
        < PointsToAverage)
      {
        await Task.Delay(
          20,
          aProgressMessage.CancellationToken);

        // Cancelling the progress message ends the capture with an exception, and the finally
        // block still clears the averaging flag.
        aProgressMessage.CancellationToken
          .ThrowIfCancellationRequested();

        var aElapsed = DateTime.Now - aStart;
        // After 90 seconds an error is shown and the method returns, leaving any earlier
        // AveragedPosition and HasAPoint as they were.
        if (aElapsed.TotalSeconds
          > 90)
        {
          await UserNotification.ShowError(
            Resources.TimeOutAveraging,
            Resources.AveragingFailed);
          return;
        }
      }

      AveragedPosition =
        GnssPosition.Average(
          _positionsToAverage,
          true);

      HasAPoint = true;

      APointCaptured?.Invoke(
        this,
        new APointCapturedEventArgs(
          _navigator.CurrentCollectorPiece?.Collectors.First(),
          AveragedPosition));
    }
    finally
    {
      // Runs on success, timeout, cancellation or exception, so capture is always re-enabled.
      _averaging = false;

      InvalidateCommands();
    }
  }

  /// <summary>
  /// Unsubscribing stops the module's event from reaching this instance, and disposing the timer
  /// stops the once-per-second refresh.
  /// </summary>
  protected override void Dispose(bool disposing)
  {
    base.Dispose(disposing);

    _plugin.GnssModule.GnssPositionReceived -=
      WhenGnssPositionReceived;

    _timer.Dispose();
  }

  [RelayCommand(CanExecute = nameof(CanClickOk))]
  public async Task Ok()
  {
    // Posts the notice first, then awaits the APointAccepted handlers with null arguments.
    UserNotificationPost.SendNormal(
      Resources.Continue_driving_through_this_pass__AB_line_will_be_saved_on_exiting_the_field_,
      Resources.AB_Line_Setup);

    await APointAccepted.InvokeAsync(
      this,
      null);
  }

  private void InvalidateCommands()
  {
    CapturePointCommand.InvalidateCanExecute();

    OkCommand.InvalidateCanExecute();
  }

  private void WhenGnssPositionReceived(
    object sender,
    GnssPositionReceivedEventArgs e)
  {
    // The new fix is stored first so the speed detail and the averaging buffer both use it.
    CurrentPosition = e.Position;
    this.UpdateSpeedAccuracyDetail(
      GnssDevice.GnssModule);

    if (_averaging)
    {
      _positionsToAverage.Add(CurrentPosition);
    }

    // CanCapturePoint depends on the positions just updated, so command states are refreshed on
    // every fix.
    InvalidateCommands();

    OnPropertyChanged(nameof(TimeAgoCapture));
    // The distance is measured from the module's latest position, so it changes with each fix even
    // when the averaged point does not.
    OnPropertyChanged(nameof(DistanceFromCapture));
  }

  private void WhenTimerTicks(object state) =>
    OnPropertyChanged(nameof(TimeAgoCapture));
}
