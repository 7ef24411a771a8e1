/*
 * Builds the sensor screen for a sprayer: an optional pressure monitor view, plus one
 * application-rate monitor view and one flow-rate view for each boom that supports
 * application-rate monitoring, exposed as UI-bound read-only collections. Settings are opt-in:
 * EnableSettings creates editors for target drive speed and for a locally held plot width. Every
 * change to either value pushes both into each actuator module's boom sensor data as a
 * flow-to-application-rate conversion. An edit in either editor saves both settings without
 * awaiting. Dispose tears down the bindings and the speed subscription.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using ELBELIA.Alta;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Device.Actuators;
using DorneBex.Core;
using SELVEREN.Common;
using SELVEREN.Common.Units;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Sprayer.ViewModels
{
    public partial class SprayerSensorsViewModel : ViewModelBase
    {
        /// <summary>
        /// Five feet in meters, 1.524, used as the plot width until it is changed.
        /// </summary>
        private static readonly double DefaultPlotWidth =
            UnitConverter.ConvertValue(5, Unit.Feet, Unit.Meter);

        private readonly IDisposable _applicationRateBindingObservableConnection;
        private readonly ReadOnlyObservableCollection<SensorMonitorViewModel> _applicationRateMonitorViewModels;
        private readonly SourceList<SensorMonitorViewModel> _applicationRateMonitorViewModelsSource;
        private readonly IDisposable _flowRateBindingObservableConnection;
        private readonly ReadOnlyObservableCollection<SensorViewModel> _flowRateViewModels;
        private readonly SourceList<SensorViewModel> _flowRateViewModelsSource;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ISprayerDevice _sprayer;
        private DeviceSetting<double> _plotWidthProperty;
        [ObservableProperty]
        private DecimalSettingViewModel _plotWidthViewModel;
        [ObservableProperty]
        private bool _showRawValues;
        [ObservableProperty]
        private DecimalSettingViewModel _targetSpeedViewModel;
        [ObservableProperty]
        private bool _showFlowRates = true;

        public SprayerSensorsViewModel(
            ISprayerDevice sprayer, IAsyncDispatcher asyncDispatcher, ILoggerFactory loggerFactory)
        {
            _sprayer = sprayer ?? throw new ArgumentNullException(nameof(sprayer));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

            _applicationRateMonitorViewModelsSource = new SourceList<SensorMonitorViewModel>();
            // Each source list feeds a bound collection. DisposeMany disposes items when they
            // leave the list or the pipeline is disposed, ObserveOnUI moves changes onto the
            // dispatcher, and Bind resets the collection instead of replaying item changes when a
            // batch exceeds 25.
            _applicationRateBindingObservableConnection = _applicationRateMonitorViewModelsSource
                .Connect()
                .DisposeMany()
                .ObserveOnUI(asyncDispatcher)
                .Bind(out _applicationRateMonitorViewModels, 25)
                .Subscribe();

            _flowRateViewModelsSource = new SourceList<SensorViewModel>();
            _flowRateBindingObservableConnection = _flowRateViewModelsSource
                .Connect()
                .DisposeMany()
                .ObserveOnUI(asyncDispatcher)
                .Bind(out _flowRateViewModels, 25)
                .Subscribe();

            // Pressure monitoring is optional; without it PressureSensor stays null. When present,
            // its view is built with a null boom name.
            if (sprayer.SprayerFirmwareDevice.PressureMonitor != null)
            {
                PressureSensor = new SensorMonitorViewModel(sprayer.SprayerFirmwareDevice.PressureMonitor, null);
            }

            // Both lists come from the same filter over Booms in the same order, so the i-th
            // application-rate monitor and the i-th flow rate belong to the same boom.
            _applicationRateMonitorViewModelsSource.AddRange(
                sprayer.Booms
                    .OfType<IApplicationRateMonitorable>()
                    .Select(m => new SensorMonitorViewModel(
                        m.ApplicationRateMonitor,
                        m.ApplicationRateMonitor.Boom.DisplayName)));

            _flowRateViewModelsSource.AddRange(
                sprayer.Booms
                    .OfType<IApplicationRateMonitorable>()
                    .Select(m => new SensorViewModel(
                        m.FlowRate,
                        m.ApplicationRateMonitor.Boom.DisplayName)));
        }

        public ReadOnlyObservableCollection<SensorMonitorViewModel> ApplicationRateMonitors => _applicationRateMonitorViewModels;

        public bool AreSettingsAvailable { get; private set; }

        public ReadOnlyObservableCollection<SensorViewModel> FlowRates => _flowRateViewModels;

        public SensorMonitorViewModel? PressureSensor { get; }

        /// <summary>
        /// Disposing the binding connections also disposes the child view models through
        /// DisposeMany, which detaches them from device events. Removing the speed handler is
        /// harmless if EnableSettings never ran.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _applicationRateBindingObservableConnection.Dispose();
            _applicationRateMonitorViewModelsSource.Dispose();
            _flowRateBindingObservableConnection.Dispose();
            _flowRateViewModelsSource.Dispose();
            _sprayer.TargetDriveSpeedProperty.ValueReceived -= WhenTargetDriveSpeedChanged;
        }

        public void EnableSettings()
        {
            // Only the first call does anything; later calls return without creating new editors
            // or subscriptions.
            if (AreSettingsAvailable)
            {
                return;
            }

            TargetSpeedViewModel = new DecimalSettingViewModel(
                _sprayer.TargetDriveSpeedProperty,
                null,
                null,
                _loggerFactory.CreateLogger<DecimalSettingViewModel>());
            _sprayer.TargetDriveSpeedProperty.ValueReceived += WhenTargetDriveSpeedChanged;

            // Plot width is not a firmware property but a standalone setting with a no-op command
            // result. It is validated from 0.01 up to int.MaxValue and defaults to 1.524 m.
            _plotWidthProperty = new DeviceSetting<double>(
                "SprayerSensorsViewModelPlotWidth",
                Resource.PlotWidth,
                string.Empty,
                null,
                DeviceCommandResult.NoOp,
                null,
                false,
                new DecimalPropertyValueValidator(0.01, int.MaxValue, 2),
                new DecimalValueFormatter(4, 2),
                new DevicePropertyUnits(Unit.Meter, Unit.Meter, Unit.Feet),
                DefaultPlotWidth);
            _plotWidthProperty.ValueReceived += WhenPlotWidthChanged;

            PlotWidthViewModel = new DecimalSettingViewModel(
                _plotWidthProperty,
                null,
                null,
                _loggerFactory.CreateLogger<DecimalSettingViewModel>());

            // Handlers are attached only after both editors exist, because
            // WhenSettingPropertyChanges saves both and needs each to be non-null.
            TargetSpeedViewModel.ValueChanged += WhenSettingPropertyChanges;
            PlotWidthViewModel.ValueChanged += WhenSettingPropertyChanges;

            // Applies the current values once, so the conversions are set before any change event
            // arrives. Target speed is converted from its stored default unit to m/s; for example,
            // 10 km/h becomes about 2.78 m/s.
            var plotWidth = _plotWidthProperty.Value;
            var targetSpeed = UnitConverter.ConvertValue(
                _sprayer.TargetDriveSpeedProperty.Value,
                _sprayer.TargetDriveSpeedProperty.DevicePropertyUnits.DefaultUnit,
                Unit.MetersPerSecond);

            _sprayer.ActuatorModules.ForEach(
                m => m.BoomSensorDataList.ForEach(
                    b => b.ConfigureFlowRateToApplicationRateConversion(plotWidth, targetSpeed)));

            // Set only once all editors, subscriptions and initial conversions are in place.
            AreSettingsAvailable = true;
        }

        /// <summary>
        /// Recomputes the conversion for every boom from the new plot width and the current target
        /// speed, using the same steps EnableSettings runs at the start.
        /// </summary>
        private void WhenPlotWidthChanged(object? sender, DevicePropertyValueReceivedEventArgs e)
        {
            var plotWidth = _plotWidthProperty.Value;
            var targetSpeed = UnitConverter.ConvertValue(
                _sprayer.TargetDriveSpeedProperty.Value,
                _sprayer.TargetDriveSpeedProperty.DevicePropertyUnits.DefaultUnit,
                Unit.MetersPerSecond);

            _sprayer.ActuatorModules.ForEach(
                m => m.BoomSensorDataList.ForEach(
                    b => b.ConfigureFlowRateToApplicationRateConversion(plotWidth, targetSpeed)));
        }

        /// <summary>
        /// Any edit in either editor saves both settings. The saves are not awaited, so this
        /// handler returns at once and the order in which they complete is not fixed.
        /// </summary>
        private void WhenSettingPropertyChanges(object? sender, ValueChangedEventArgs<object> e)
        {
            TargetSpeedViewModel.Save().SafeFireAndForget();
            PlotWidthViewModel.Save().SafeFireAndForget();
        }

        /// <summary>
        /// Mirrors WhenPlotWidthChanged when the device reports a new target drive speed.
        /// </summary>
        private void WhenTargetDriveSpeedChanged(object? sender, DevicePropertyValueReceivedEventArgs e)
        {
            var plotWidth = _plotWidthProperty.Value;
            var targetSpeed = UnitConverter.ConvertValue(
                _sprayer.TargetDriveSpeedProperty.Value,
                _sprayer.TargetDriveSpeedProperty.DevicePropertyUnits.DefaultUnit,
                Unit.MetersPerSecond);

            _sprayer.ActuatorModules.ForEach(
                m => m.BoomSensorDataList.ForEach(
                    b => b.ConfigureFlowRateToApplicationRateConversion(plotWidth, targetSpeed)));
        }
    }
}
