/*
 * Drives the first step of capturing an AB line's A point from live GNSS fixes. Each received fix
 * updates CurrentPosition and the speed and accuracy details. While averaging is on, each fix is
 * also appended to a locked list that the capture task reads. CapturePoint either takes the
 * current fix directly or, when PointsToAverage is above 1, waits on a background task until
 * enough fixes arrive and averages them. It then hands the point and a plot to the parent and
 * starts sampling. Once a point is held, GoNextCommand moves the parent to Step2, and a one-second
 * timer keeps the time-ago text current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Mvvm.Overlay;
using Mvvm.Overlay.Notification;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.Properties;
using ELBELIA.Gnss.Plugin.Views;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using GARRINIX.Units;
using SELVEREN.Common.Logging;
using Point = GARRINIX.Geometry.Point2D;

namespace ELBELIA.Gnss.Plugin.ViewModels {
    /// <summary>
    /// Serves as one wizard step of the parent view model and as the target of
    /// AccuracySpeedDetailExtensions, which fills the accuracy and speed caption, text and brush
    /// properties below on each fix.
    /// </summary>
    public class HarvestAbLineCaptureStep1 : ViewModelBase , IHarvestAbLineCaptureStep, IAccuracySpeedDetail
    {
        readonly GeoDistanceValueFormatter _formatter;
        private readonly ILogger _logger;
        private readonly HarvestAbLineCaptureViewModel _parent;
        private readonly IGnssPlugin _plugin;
        private readonly ELBELIA.Alta.IApplicationServiceProvider _serviceProvider;
        /// <summary>
        /// Fixes collected during an averaging capture; every access goes through a lock on this
        /// list because the GNSS event handler and the averaging task both touch it.
        /// </summary>
        private readonly List<GnssPosition> _positionsToAverage = new List<GnssPosition>();
        private string _accuracyDetail;
        private Brush _accuracyDetailBrush;
        private string _accuracyDetailCaption;
        private GnssPosition _averagedPosition;
        private ProgressOverlayMessage _averageMsg;
        /// <summary>
        /// True only for the span of an averaging capture; it both disables CanCapturePoint and
        /// decides whether incoming fixes are collected.
        /// </summary>
        private bool _averaging;
        private RelayCommand _capturePointCommand;
        private GnssPosition _currentPosition;
        private RelayCommand _goNextCommand;
        private bool _hasAPoint;
        /// <summary>
        /// At 1 the current fix is captured as is; any value above 1 takes the averaging path in
        /// CapturePoint.
        /// </summary>
        private int _pointsToAverage = 1;
        private Brush _speedBrush;
        private string _speedDetail;
        private Brush _speedDetailBrush;
        private string _speedDetailCaption;
        /// <summary>
        /// Held in a field so the timer stays referenced for the life of this view model; it first
        /// fires after one second, then every second.
        /// </summary>
        private Timer _timer;
        
        public HarvestAbLineCaptureStep1(HarvestAbLineCaptureViewModel parent, IGnssPlugin plugin, ILogger logger, Alta.IApplicationServiceProvider serviceProvider)
        {
            _parent = parent;
            _plugin = plugin;
            _logger = logger;
            _serviceProvider = serviceProvider;

            // The plugin doubles as the device whose GnssModule feeds the speed and accuracy
            // detail update.
            GnssDevice = plugin;
            View = new HarvestAbLineCaptureStep1View {DataContext = this};
            SpeedBrush = AccuracyDetailBrush = Brushes.Black;

            // From here on each fix runs WhenGnssPositionReceived, which marshals its property
            // notifications to the UI thread.
            plugin.GnssModule.GnssPositionReceived += WhenGnssPositionReceived;
            _timer = new Timer(WhenTimerTicks, null, 1000, 1000);

            _formatter = new GeoDistanceValueFormatter();
        }

        public GnssPosition AveragedPosition {
            get { return _averagedPosition; }
            set {
                // The time-ago and distance texts derive from the averaged position, so they are
                // refreshed only when it actually changes.
                if (Set(ref _averagedPosition, value)) {
                    RaisePropertyChanged(() => TimeAgoCapture);
                    RaisePropertyChanged(() => DistanceFromCapture);
                }
            }
        }

        public ICommand CancelAverageCommand { get; set; }

        public RelayCommand CapturePointCommand {
            get { return _capturePointCommand ?? (_capturePointCommand = new RelayCommand(CapturePoint, CanCapturePoint)); }
        }

        public GnssPosition CurrentPosition {
            get { return _currentPosition; }
            set {
                // Speed value and units derive from the current fix, so both are re-raised
                // together whenever the fix changes.
                if (Set(ref _currentPosition, value)) {
                    RaisePropertyChanged(() => CurrentSpeed);
                    RaisePropertyChanged(() => CurrentSpeedUnits);
                }
            }
        }

        public double CurrentSpeed {
            get {
                var position = CurrentPosition;
                // Speed is converted into the user's display units; with no fix or no speed the
                // view shows 0 and an empty unit.
                if (position != null && position.Speed.HasValue)
                    return SpeedValueFormatter.GetValue(position.Speed.Value, DevicePropertyFormatter.DisplayUnits);
                return 0.0;
            }
        }

        public string CurrentSpeedUnits {
            get {
                var position = CurrentPosition;
                if (position != null && position.Speed.HasValue)
                    return SpeedValueFormatter.GetUnit(position.Speed.Value, DevicePropertyFormatter.DisplayUnits).ToShortString();
                return string.Empty;
            }
        }

        public string DistanceFromCapture {
            get {
                var captureLocation = AveragedPosition;
                // Distance runs along a great circle from the module's latest position, not
                // CurrentPosition, to the captured point; it stays null until both exist.
                var gpsLocation = _plugin.GnssModule.Position;
                if (captureLocation == null || gpsLocation == null)
                    return null;
                var xDirection = GreatCircle.GetDistance(gpsLocation, captureLocation);
                return _formatter.GetValueAsString(xDirection, DevicePropertyFormatter.DisplayUnits);
            }
        }

        public RelayCommand GoNextCommand {
            // Next stays disabled until a capture sets HasAPoint.
            get { return _goNextCommand ?? (_goNextCommand = new RelayCommand(GoNext, () => HasAPoint)); }
        }

        public bool HasAPoint {
            get { return _hasAPoint; }
            set { Set(ref _hasAPoint, value); }
        }

        public int PointsToAverage {
            get { return _pointsToAverage; }
            set { Set(ref _pointsToAverage, value); }
        }

        public bool ShowFieldCornerPicker => false;

        public Brush SpeedBrush {
            get { return _speedBrush; }
            set { Set(ref _speedBrush, value); }
        }

        public string TimeAgoCapture {
            get {
                if (AveragedPosition == null)
                    return null;
                // Thresholds are checked from largest down: 150 s gives 2.5 minutes, above 2, so
                // the minutes text with 2; 70 s gives the one-minute text; 30 s gives the seconds
                // text with 30; 2 s or less shows now.
                var elapsedTime = AveragedPosition.GetElapsedTime();
                if (elapsedTime.TotalMinutes > 2)
                    return string.Format(Resources.__0__minutes_ago, (int)elapsedTime.TotalMinutes);
                if (elapsedTime.TotalMinutes > 1)
                    return Resources.__1_minute_ago;
                if (elapsedTime.TotalSeconds > 2)
                    return string.Format(Resources.__0__seconds_ago, (int)elapsedTime.TotalSeconds);
                return Resources.now;
            }
        }

        /// <summary>
        /// Gets or sets the accuracy detail border brush.
        /// </summary>
        /// <value>The accuracy detail border brush.</value>
        public System.Windows.Media.Brush AccuracyDetailBorderBrush { get; set; }

        /// <summary>
        /// Gets or sets the speed detail brush.
        /// </summary>
        /// <value>The speed detail brush.</value>
        public System.Windows.Media.Brush SpeedDetailBrush
        {
            get { return _speedDetailBrush; }
            set { Set(ref _speedDetailBrush, value); }
        }

        /// <summary>
        /// Gets or sets the accuracy caption.
        /// </summary>
        /// <value>The accuracy caption.</value>
        public string AccuracyDetailCaption
        {
            get { return _accuracyDetailCaption; }
            set { Set(ref _accuracyDetailCaption, value); }
        }

        /// <summary>
        /// Gets or sets the accuracy detail.
        /// </summary>
        /// <value>The accuracy detail.</value>
        public string AccuracyDetail
        {
            get { return _accuracyDetail; }
            set { Set(ref _accuracyDetail, value); }
        }

        /// <summary>
        /// Gets or sets the accuracy detail brush.
        /// </summary>
        /// <value>The accuracy detail brush.</value>
        public System.Windows.Media.Brush AccuracyDetailBrush
        {
            get { return _accuracyDetailBrush; }
            set { Set(ref _accuracyDetailBrush, value); }
        }

        /// <summary>
        /// Gets or sets the speed detail.
        /// </summary>
        /// <value>The speed detail.</value>
        public string SpeedDetail
        {
            get { return _speedDetail; }
            set { Set(ref _speedDetail, value); }
        }

        /// <summary>
        /// Gets or sets the speed detail caption.
        /// </summary>
        /// <value>The speed detail caption.</value>
        public string SpeedDetailCaption
        {
            get { return _speedDetailCaption; }
            set { Set(ref _speedDetailCaption, value); }
        }

        public void OnShow() {}

        public object View { get; }

        public IGnssPlugin GnssDevice { get; }

        /// <summary>
        /// Capture is refused while averaging, and until both the module and this view model have
        /// seen a fix.
        /// </summary>
        private bool CanCapturePoint()
        {
            if (_averaging)
                return false;

            if (_plugin.GnssModule.Position == null || CurrentPosition == null)
                return false;
            return true;
        }

        /// <summary>
        /// Being async void, nothing can return an error to the command, so every exception is
        /// caught at the end of this method, logged, and shown to the user.
        /// </summary>
        private async void CapturePoint() {
            try {
                var navigator = _serviceProvider.GetService<INavigator>();
                // Averaging path: only fixes that arrive after _averaging is set are collected,
                // not the one already held in CurrentPosition.
                if (PointsToAverage > 1) {

                    // From the next fix onward, WhenGnssPositionReceived appends to the list and
                    // CanCapturePoint returns false.
                    _averaging = true;
                    _averageMsg = ProgressOverlayMessage.Show(ELBELIA.Gnss.Plugin.Properties.Resources.Averaging, true);
                    _averageMsg.CancelCommand = CancelAverageCommand;

                    var captured = false;
                    try {
                        // Polls the count every 20 ms on a thread-pool thread; after 90 seconds
                        // without enough fixes it reports a timeout and returns with captured
                        // still false.
                        await Task.Run(() => {
                            var started = DateTime.Now;
                            while (CountPositionsToAverage() < PointsToAverage) {
                                Thread.Sleep(20);
                                if ((DateTime.Now - started).TotalSeconds > 90) {
                                    UserNotification.SendError(Resources.TimeOutAveraging, Resources.AveragingFailed);
                                    return;
                                }
                            }

                            lock (_positionsToAverage) {
                                // More than PointsToAverage fixes may be in the list by now, and
                                // all of them are averaged; holding the lock stops a fix being
                                // appended mid-average.
                                AveragedPosition = GnssPosition.Average(_positionsToAverage);
                            }
                            captured = true;
                        });
                    }
                    finally {
                        // Runs after success, timeout or exception: hides the overlay, ends
                        // collection and empties the list under the lock, then asks WPF to requery
                        // CanExecute so Capture can enable again.
                        _averageMsg.RequestHide();
                        lock (_positionsToAverage) {
                            _averaging = false;
                            _positionsToAverage.Clear();
                        }
                        CommandManager.InvalidateRequerySuggested();
                    }

                    // After a timeout the parent is left untouched and HasAPoint keeps its earlier
                    // value.
                    if (captured) {
                        _parent.APoint = AveragedPosition;
                        // The plot is the first collector of the navigator's current collector
                        // piece; if there is none, First throws and the outer catch reports a
                        // failed capture.
                        _parent.APlot = navigator.CurrentCollectorPiece.Collectors.First();
                        // Sampling begins only after APoint and APlot are both set on the parent.
                        _parent.BeginSampling();
                        HasAPoint = true;
                    }
                }
                else {
                    // Single-fix path: the current fix becomes both the displayed and the parent's
                    // A point.
                    AveragedPosition = CurrentPosition;
                    _parent.APoint = CurrentPosition;
                    _parent.APlot = navigator.CurrentCollectorPiece.Collectors.First();
                    _parent.BeginSampling();
                    HasAPoint = true;
                }

                _logger.InfoFormatted("A point captured: {0} {1:N2} {2} {3}", AveragedPosition, CurrentSpeed, CurrentSpeedUnits, AccuracyDetail);

                // Warns when the captured position reports more than 0.2 mph, meaning the receiver
                // was moving; a position without speed skips the check.
                if (AveragedPosition.Speed.HasValue) {
                    if (AveragedPosition.Speed.Value.MilesPerHour > .2)
                        ToastNotification.SendWarning(Resources.GNSSMovingDuringACaptureWarning, Resources.AccuracyWarning);
                }
            }
            catch (Exception ex) {
                _logger.Error(ex.Message, ex);
                UserNotification.SendError(Resources.Capture_Failed, Resources.Capture_Failed);
            }
        }

        private void GoNext() { 
            _parent.CurrentStep = _parent.Step2;
            UserNotification.SendNormal(Resources.Continue_driving_through_this_pass__AB_line_will_be_saved_on_exiting_the_field_, Resources.AB_Line_Setup);
        }

        private void WhenGnssPositionReceived(object sender, GnssPositionReceivedEventArgs e)
        {
            // Only a non-null fix is queued below, although CurrentPosition itself takes whatever
            // the event carries, null included.
            CurrentPosition = e.Position;
            AccuracySpeedDetailExtensions.UpdateSpeedAccuracyDetail(this, GnssDevice.GnssModule);

            lock (_positionsToAverage) {
                // This check shares the lock with the capture's finally block that clears
                // _averaging, so no fix can be added after the list was emptied.
                if (_averaging && e.Position != null)
                    _positionsToAverage.Add(CurrentPosition);
            }

            // Queued to the UI thread so CanExecute and the bound texts reflect the new fix.
            Application.Current.BeginInvokeOnUI(() =>  {
                _capturePointCommand?.RaiseCanExecuteChanged();
                CommandManager.InvalidateRequerySuggested();
                RaisePropertyChanged(() => TimeAgoCapture);
                RaisePropertyChanged(() => DistanceFromCapture);
            });
        }

        /// <summary>
        /// Runs on a thread-pool thread and only re-raises the time-ago text, so that text advances
        /// even when no fixes arrive.
        /// </summary>
        private void WhenTimerTicks(object state) { RaisePropertyChanged("TimeAgoCapture"); }

        private int CountPositionsToAverage()
        {
            lock (_positionsToAverage) {
                return _positionsToAverage.Count;
            }
        }
    }
}
