/*
 * A WPF control for steering an emulated GNSS fix. It changes speed, heading, latitude and
 * longitude while a button is held down, and pushes typed values to the view model when Enter is
 * pressed. A button press calls BeginTickUpdateProperty, which applies one step at once and then
 * starts a System.Timers timer. Each timer tick calls UpdateProperty, which repeats the stored
 * action. Releasing the button stops the timer through EndTickUpdateProperty. Changing the data
 * context moves the PropertyChanged subscription to the new view model and rebuilds the sub-panel
 * content.
 */
using System;
using System.ComponentModel;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GARRINIX.Geometry;
using DorneBex.Wpf;

using Timer = System.Timers.Timer;

namespace ELBELIA.Gnss.Plugin.Views
{
    using ViewModels;
    public partial class GnssEmulatorControl : UserControl
    {
        #region Fields

        private GnssEmulatorControlViewModel _dataContext;
        private readonly object _updateLock = new();
        private bool _isUpdatingProperty;
        private DateTime _lastPropertyUpdate;
        /// <summary>
        /// The step to repeat while the current button is held; the timer's Elapsed handler reads
        /// it.
        /// </summary>
        private Action<double> _propertyUpdateAction;
        private Timer _propertyUpdateTimer;

        private const double EastWestMoveSpeed = 10;
        private const double HeadingSensitivity = 180;
        private const double HeadingUpdateInterval = 0.1;
        private const int HeadingUpdateRate = 10;
        private const double NorthSouthMoveSpeed = 10;
        private const double SpeedSensitivity = 2.5;
        private const double SpeedUpdateInterval = 0.2;
        private const int SpeedUpdateRate = 5;

        #endregion

        #region Constructors

        public GnssEmulatorControl()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;

            // Each call changes speed by 0.2 × 2.5 = 0.5. The timer ticks every 1000 / 5 = 200 ms,
            // so holding the button changes speed by about 2.5 per second.
            BindButtonPropertyUpdate(IncreaseSpeedButton, SpeedUpdateRate, _ => _dataContext.ChangeSpeedCommand.Execute(SpeedUpdateInterval * SpeedSensitivity));
            BindButtonPropertyUpdate(DecreaseSpeedButton, SpeedUpdateRate, _ => _dataContext.ChangeSpeedCommand.Execute(-SpeedUpdateInterval * SpeedSensitivity));

            // Each call turns heading by 0.1 × 180 = 18. The timer ticks every 1000 / 10 = 100 ms,
            // so holding the button turns about 180 per second.
            BindButtonPropertyUpdate(IncreaseHeadingButton, HeadingUpdateRate, _ => _dataContext.ChangeHeadingCommand.Execute(HeadingUpdateInterval * HeadingSensitivity));
            BindButtonPropertyUpdate(DecreaseHeadingButton, HeadingUpdateRate, _ => _dataContext.ChangeHeadingCommand.Execute(-HeadingUpdateInterval * HeadingSensitivity));

            // Each call moves 0.2 × 10 = 2 meters north, or south for the negative distance, every
            // 200 ms, which is about 10 meters per second. The result is converted back to a
            // latitude or longitude before the command runs.
            BindButtonPropertyUpdate(IncreaseLatitudeButton, SpeedUpdateRate, _ => _dataContext.SetLatitudeCommand.Execute(UpdateLatitude(SpeedUpdateInterval * NorthSouthMoveSpeed)));
            BindButtonPropertyUpdate(DecreaseLatitudeButton, SpeedUpdateRate, _ => _dataContext.SetLatitudeCommand.Execute(UpdateLatitude(-SpeedUpdateInterval * NorthSouthMoveSpeed)));
            BindButtonPropertyUpdate(IncreaseLongitudeButton, SpeedUpdateRate, _ => _dataContext.SetLongitudeCommand.Execute(UpdateLongitude(SpeedUpdateInterval * EastWestMoveSpeed)));
            BindButtonPropertyUpdate(DecreaseLongitudeButton, SpeedUpdateRate, _ => _dataContext.SetLongitudeCommand.Execute(UpdateLongitude(-SpeedUpdateInterval * EastWestMoveSpeed)));

            BindEnterSourceTextUpdate(LatitudeTextBox);
            BindEnterSourceTextUpdate(LongitudeTextBox);
            BindEnterSourceTextUpdate(SpeedTextBox);
            BindEnterSourceTextUpdate(BearingTextBox);
        }

        #endregion

        #region Methods of EventsHandlers

        /// <summary>
        /// Pushes the typed text into the bound source as soon as Enter is released. If the text
        /// box has no binding, the null-conditional call skips the update.
        /// </summary>
        private static void BindEnterSourceTextUpdate(TextBox textBox)
        {
            textBox.PreviewKeyUp += (sender, args) =>
            {
                if (args.Key != Key.Enter)
                    return;

                ((TextBox)sender).GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            };
        }

        private void BeginTickUpdateProperty(int rate, Action<double> updateAction)
        {
            lock (_updateLock)
            {
                // A hold that never saw its mouse-up still has a timer running. Stopping it first
                // means only one timer ticks at a time.
                if (_isUpdatingProperty)
                    EndTickUpdateProperty();
                // Applies one step on the press itself, so a quick click still moves the value
                // once. The argument is the tick interval in milliseconds, but every lambda bound
                // in the constructor ignores it.
                updateAction((double)1000 / rate);
                
                _lastPropertyUpdate = DateTime.Now;
                _propertyUpdateAction = updateAction;
                // A new timer is created on each press, and the previous one is only stopped.
                _propertyUpdateTimer = new Timer((double)1000 / rate);
                _propertyUpdateTimer.Elapsed += UpdateProperty;
                _propertyUpdateTimer.Start();
                _isUpdatingProperty = true;
            }
        }
        
        private void BindButtonPropertyUpdate(Button button, int updateRate, Action<double> updateAction)
        {
            button.PreviewMouseDown += (_, _) => BeginTickUpdateProperty(updateRate, updateAction);
            button.PreviewMouseUp += (_, _) => EndTickUpdateProperty();
        }

        private void EndTickUpdateProperty()
        {
            lock (_updateLock)
            {
                _propertyUpdateTimer?.Stop();
                _isUpdatingProperty = false;
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing stops an old view model from refreshing this control's sub-panel.
            if (e.OldValue is GnssEmulatorControlViewModel prevViewModel)
            {
                prevViewModel.PropertyChanged -= OnDataContextPropertyChanged;
            }
            var newViewModel = e.NewValue as GnssEmulatorControlViewModel;
            if (newViewModel != null)
            {
                newViewModel.PropertyChanged += OnDataContextPropertyChanged;
            }
            // Holds null when the new context is not a GnssEmulatorControlViewModel.
            _dataContext = newViewModel;
            UpdateSubPanelControl();
        }

        private void OnDataContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GnssEmulatorControlViewModel.SubPanelViewModel))
            {
                UpdateSubPanelControl();
            }
        }

        private double UpdateLatitude(double meters)
        {
            // Moves along bearing 0 (north) from the current position and keeps only the latitude.
            return GeoMath.GetDestinationCoordinate(_dataContext.Position, 0, meters).Latitude;
        }

        private double UpdateLongitude(double meters)
        {
            // Moves along bearing 90 (east) and keeps only the longitude.
            return GeoMath.GetDestinationCoordinate(_dataContext.Position, 90, meters).Longitude;
        }

        private void UpdateProperty(object sender, ElapsedEventArgs e)
        {
            // Runs on the timer's thread. It passes the measured seconds since the last tick,
            // which the bound lambdas ignore.
            var now = DateTime.Now;
            var elapsedSeconds = now.Subtract(_lastPropertyUpdate).TotalSeconds;
            _propertyUpdateAction(elapsedSeconds);
            _lastPropertyUpdate = now;
        }
        
        private void UpdateSubPanelControl()
        {
            Dispatcher.SafeInvoke(() =>
            {
                // Reads DataContext again inside the dispatched call rather than using
                // _dataContext.
                var viewModel = (GnssEmulatorControlViewModel)DataContext;
                SubPanelContentControl.Content = viewModel?.SubPanelViewModel?.GetControl();
            });
        }
        
        #endregion
    }
}
