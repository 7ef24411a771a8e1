/*
 * Shows a sensor's value together with its monitor status. The base class handles readings from
 * the monitor's value property, while this class copies the monitor's status into the observable
 * Status at construction and again on every status-change event until it is disposed.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Sprayer.Device.Actuators;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Sprayer.ViewModels
{
    public sealed partial class SensorMonitorViewModel : SensorViewModel
    {
        private readonly SensorMonitor _sensorMonitor;
        [ObservableProperty]
        private MonitoredSensorStatus _status;
        
        public SensorMonitorViewModel(
            SensorMonitor sensorMonitor, string boomName)
            : base(sensorMonitor.SensorValueProperty, boomName)
        {
            _sensorMonitor = sensorMonitor;
            sensorMonitor.MonitorStatusChanged += WhenMonitorStatusChanged;
            // Reads the current status at once, so Status is correct before the first change event
            // fires.
            UpdateStatus();
        }
        
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (!disposing)
            {
                return;
            }

            _sensorMonitor.MonitorStatusChanged -= WhenMonitorStatusChanged;
        }

        private void UpdateStatus() => Status = _sensorMonitor.MonitorStatus;

        private void WhenMonitorStatusChanged(object? sender, EventArgs e) => UpdateStatus();
    }
}
