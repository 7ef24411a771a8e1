using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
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
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using System.Windows.Media;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
    /// <summary>
    /// View model for the AB Line wizard step 2 (A point capture).
    /// </summary>
    public partial class ABLineStep2 : ABLineWizardStep, IAccuracySpeedDetail
    {
        private readonly System.Collections.Generic.List<GnssPosition> _positionsToAverage = new System.Collections.Generic.List<GnssPosition>();

        private readonly GeoDistanceValueFormatter _formatter;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ABLineWizardStep _previous;
        private readonly IApplicationSettingsManager _applicationSettingsManager;
        private readonly IMapStorageAccess _mapStorageAccess;
        private readonly IViewFactory _viewFactory;
        private readonly IViewModelLocator _viewModelLocator;
        private readonly Timer _timer;

        [ObservableProperty] private string _accuracyDetail;
        [ObservableProperty] private System.Windows.Media.Brush _accuracyDetailBorderBrush;
        [ObservableProperty] private System.Windows.Media.Brush _accuracyDetailBrush;
        [ObservableProperty] private string _accuracyDetailCaption;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(TimeAgoCapture)), NotifyPropertyChangedFor(nameof(DistanceFromCapture))] private GnssPosition _averagedPosition;
        [ObservableProperty] protected bool _averaging;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentSpeed)), NotifyPropertyChangedFor(nameof(CurrentSpeedUnits))] private GnssPosition _currentPosition;
        [ObservableProperty] private bool _isBottomLeft;
        [ObservableProperty] private bool _isBottomRight;
        [ObservableProperty] private bool _isTopLeft;
        [ObservableProperty] private bool _isTopRight;
        [ObservableProperty] private int _pointsToAverage = 1;
        [ObservableProperty] private string _selectedCornerDescription;
        [ObservableProperty] private System.Windows.Media.Brush _speedBrush;
        [ObservableProperty] private string _speedDetail;
        [ObservableProperty] private System.Windows.Media.Brush _speedDetailBrush;
        [ObservableProperty] private string _speedDetailCaption;

        /// <summary>
        /// Creates a new instance of the <see cref="ABLineStep2"/> class.
        /// </summary>
        /// <param name="previous">The previous step.</param>
        /// <param name="parent">The parent view model.</param>
        /// <param name="applicationSettingsManager">The application settings manager.</param>
        /// <param name="mapStorageAccess">Provides access to the map.</param>
        /// <param name="viewFactory">The view factory.</param>
        /// <param name="viewModelLocator">The view model locator.</param>
        /// <param name="loggerFactory">The logger factory for logging.</param>
        public ABLineStep2(ABLineWizardStep previous, FieldABLineWizardViewModel parent, IApplicationSettingsManager applicationSettingsManager, IMapStorageAccess mapStorageAccess, IViewFactory viewFactory, IViewModelLocator viewModelLocator, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
            : base(parent, loggerFactory)
        {
            this._previous = previous;
            this._applicationSettingsManager = applicationSettingsManager ?? throw new ArgumentNullException("applicationSettingsManager");
            this._mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException("mapStorageAccess");
            this._viewFactory = viewFactory ?? throw new ArgumentNullException("viewFactory");
            this._viewModelLocator = viewModelLocator ?? throw new ArgumentNullException("viewModelLocator");
            this._loggerFactory = loggerFactory ?? throw new ArgumentNullException("loggerFactory");
            SpeedBrush = (AccuracyDetailBrush = System.Windows.Media.Brushes.Black);
            // This handler stays attached until Back or Dispose runs. Until then, the module keeps
            // this step alive.
            GnssDevice.GnssModule.GnssPositionReceived += WhenGnssPositionReceived;
            base.Header = ELBELIA.Gnss.Plugin.Properties.Resources.A_Point_Capture;
            // The timer first fires after 1 second and then every second. It runs on a thread-pool
            // thread rather than the UI thread.
            this._timer = new System.Threading.Timer(WhenTimerTicks, null, 1000, 1000);
            this._formatter = new GeoDistanceValueFormatter();
            // Bottom left is the default corner. Setting it here runs OnIsBottomLeftChanged, which
            // fills in SelectedCornerDescription and the parent's ACorner.
            this.IsBottomLeft = true;
        }

        /// <inheritdoc/>
        public double CurrentSpeed => CurrentPosition?.Speed == null ? 0.0 : SpeedValueFormatter.GetValue(CurrentPosition.Speed.Value, DevicePropertyFormatter.DisplayUnits);

        /// <inheritdoc/>
        public string CurrentSpeedUnits => CurrentPosition?.Speed == null ? string.Empty : SpeedValueFormatter.GetUnit(CurrentPosition.Speed.Value, DevicePropertyFormatter.DisplayUnits).ToShortString();

        /// <summary>
        /// Gets the distance from the point that has been captured.
        /// </summary>
        public string DistanceFromCapture
        {
            get
            {
                // Null is returned until a point has been captured and while the module has no
                // fix, so the view shows nothing rather than a distance.
                if (AveragedPosition is null || GnssDevice.GnssModule.Position is null)
                {
                    return null;
                }

                var distance = GARRINIX.Geometry.GeoMath.GetDistance(GnssDevice.GnssModule.Position, AveragedPosition);
                var formattedValue = _formatter.GetValueAsString(distance, DevicePropertyFormatter.DisplayUnits);
                return formattedValue;
            }
        }

        /// <summary>
        /// Gets a human-readable representation of how long it's been since the point has been captured.
        /// </summary>
        public string TimeAgoCapture
        {
            get
            {
                var elapsedTime = AveragedPosition?.GetElapsedTime();
                if (!elapsedTime.HasValue)
                {
                    return null;
                }

                // The elapsed time is rounded down into buckets. 150 seconds shows as "2 minutes
                // ago", 75 seconds uses the one-minute text, 45 seconds shows as "45 seconds ago",
                // and under 2 seconds shows as "now".
                var timeAgoString = elapsedTime.Value.TotalMinutes >= 2 ? string.Format(Resources._0__minutes_ago, (int)elapsedTime.Value.TotalMinutes) : elapsedTime.Value.TotalMinutes >= 1 ? Resources._1_minute_ago : elapsedTime.Value.TotalSeconds >= 2 ? string.Format(Resources._0__seconds_ago, (int)elapsedTime.Value.TotalSeconds) : Resources.now;
                return timeAgoString;
            }
        }

        /// <summary>
        /// Called when the user selects the back button.
        /// </summary>
        protected override Task Back()
        {
            // This unsubscribes before leaving, so a step that is no longer shown stops updating
            // from incoming positions.
            GnssDevice.GnssModule.GnssPositionReceived -= WhenGnssPositionReceived;
            return Parent.LoadStep(_previous);
        }

        /// <summary>
        /// Determines if the control can go back.
        /// </summary>
        protected override bool CanGoBack() => _previous != null || base.CanGoBack();

        /// <summary>
        /// Determines if we can go to the next step.
        /// </summary>
        protected override bool CanGoNext()
        {
            return AveragedPosition != null;
        }

        /// <summary>
        /// Creates the view for this step.
        /// </summary>
        protected override Task<IView> CreateView()
        {
            var view = _viewFactory.CreateView<ABLineStep2View>();
            return Task.FromResult<IView>(view);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            GnssDevice.GnssModule.GnssPositionReceived -= WhenGnssPositionReceived;
            // This step disposes the step it came from, so disposing the last step disposes the
            // whole chain.
            _previous?.Dispose();
            _timer.Dispose();
        }

        /// <summary>
        /// Invalidates the commands on this view model.
        /// </summary>
        protected override void InvalidateCommands()
        {
            CapturePointCommand.InvalidateCanExecute();
            base.InvalidateCommands();
        }

        /// <summary>
        /// Called when the user selects the next button.
        /// </summary>
        protected override Task Next()
        {
            if (AveragedPosition != null)
            {
                // The A point and corner are written to the parent only when moving forward. Going
                // back leaves the parent's values as they were.
                Parent.APoint = AveragedPosition;
                UpdateACorner();
                return Parent.LoadStep(new ABLineStep3(this, Parent, _applicationSettingsManager, _mapStorageAccess, _viewFactory, _viewModelLocator, _loggerFactory)
                {
                    PointsToAverage = PointsToAverage
                });
            }
            return Task.CompletedTask;
        }

        private bool CanCapturePoint() => !Averaging && GnssDevice.GnssModule.Position is not null && CurrentPosition is not null;

        [RelayCommand(CanExecute = nameof(CanCapturePoint))]
        private async Task CapturePoint()
        {
            // Averaging must be set before the list is cleared and the wait begins, because the
            // position handler only appends samples while it is true. It also disables the capture
            // command through CanCapturePoint, so a second capture cannot start during an average.
            Averaging = true;
            lock (_positionsToAverage) { _positionsToAverage.Clear(); }
            var progressMessage = await ProgressMessagePost.Send(Resources.Averaging_position, () =>
            {
                Averaging = false;
            });
            var startTime = DateTime.Now;
            // The loop polls every 20 ms until the handler has appended PointsToAverage samples.
            // With PointsToAverage = 5 and a 1 Hz receiver, this takes about 5 seconds.
            while (_positionsToAverage.Count < PointsToAverage)
            {
                // Cancellation surfaces as an exception from Task.Delay or the next line, so
                // AveragedPosition keeps its previous value when the user cancels.
                await Task.Delay(20, progressMessage.CancellationToken);
                progressMessage.CancellationToken.ThrowIfCancellationRequested();
                // The loop gives up after 90 seconds without enough samples, for example when the
                // receiver stops reporting. Averaging is reset on this path before returning.
                if ((DateTime.Now - startTime).TotalSeconds > 90)
                {
                    UserNotificationPost.SendError(Resources.TimeOutAveraging, Resources.AveragingFailed, []);
                    Averaging = false;
                    return;
                }
            }

            // Samples can keep arriving after the count is reached, so the list may hold more than
            // PointsToAverage entries when the average is taken.
            lock (_positionsToAverage) { AveragedPosition = GnssPosition.Average(_positionsToAverage, true); }
            Averaging = false;
        }

        /// <summary>
        /// Called when the user selects a corner.
        /// </summary>
        /// <param name="value">Whether the corner was selected.</param>
        /// <param name="description">The corner.</param>
        private void CornerChanged(bool value, string description)
        {
            // Deselecting a corner leaves the description unchanged, so it still shows the last
            // corner that was selected.
            if (value) { SelectedCornerDescription = description; }
            UpdateACorner();
        }

        partial void OnIsBottomLeftChanged(bool value) => CornerChanged(value, Resources.Bottom_Left);

        partial void OnIsBottomRightChanged(bool value) => CornerChanged(value, Resources.Bottom_Right);

        partial void OnIsTopLeftChanged(bool value) => CornerChanged(value, Resources.Top_Left);

        partial void OnIsTopRightChanged(bool value) => CornerChanged(value, Resources.Top_Right);

        [RelayCommand]
        private Task ShowManualAPoint()
        {
            return Parent.LoadStep(new ManualAPointStep(this, Parent, _applicationSettingsManager, _mapStorageAccess, _viewFactory, _viewModelLocator, _loggerFactory));
        }

        /// <summary>
        /// Updates the parent's last A point based on the selected corner.
        /// </summary>
        private void UpdateACorner()
        {
            // When several corner flags are true, this order decides the winner: top left, then
            // top right, then bottom left. With no flags set, the result falls back to bottom
            // right.
            Parent.ACorner = IsTopLeft ? FieldCorner.TopLeft : IsTopRight ? FieldCorner.TopRight : IsBottomLeft ? FieldCorner.BottomLeft : FieldCorner.BottomRight;
        }

        /// <summary>
        /// Called when a GPS position has been received.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void WhenGnssPositionReceived(object sender, GnssPositionReceivedEventArgs e)
        {
            CurrentPosition = e.Position;
            this.UpdateSpeedAccuracyDetail(GnssDevice.GnssModule);

            if (e.Position?.Speed is not null)
            {
                // The speed thresholds are in miles per hour. Below 0.3 the text is black, from
                // 0.3 to below 0.6 it is dark red, and from 0.6 upward it is red.
                SpeedBrush = (e.Position.Speed.Value.MilesPerHour < 0.3) ? System.Windows.Media.Brushes.Black : (e.Position.Speed.Value.MilesPerHour < 0.6) ? System.Windows.Media.Brushes.DarkRed : System.Windows.Media.Brushes.Red;
            }

            // Positions are only collected while a capture is in progress. A null e.Position is
            // not added here, even though CurrentPosition is assigned unconditionally above.
            if (Averaging && e.Position is not null) { lock (_positionsToAverage) { _positionsToAverage.Add(CurrentPosition); } } // Advance the average position if positions are being recorded.
            // Re-evaluating the commands here keeps CapturePoint's enabled state in step with
            // whether a current position exists.
            InvalidateCommands();
            // The timer only refreshes TimeAgoCapture once per second, so both derived strings are
            // also refreshed on every fix. DistanceFromCapture depends on the live module
            // position, which has no change notification of its own.
            base.OnPropertyChanged(nameof(TimeAgoCapture));
            base.OnPropertyChanged(nameof(DistanceFromCapture));
        }

        private void WhenTimerTicks(Object? state)
        {
            //Fire an event so that anything bound to TimeAgoCapture will update in a user-friendly fashion.
            base.OnPropertyChanged(nameof(TimeAgoCapture));
        }
    }
}
