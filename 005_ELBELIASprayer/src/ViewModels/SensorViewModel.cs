/*
 * Turns each reading of a device property into two display strings, the raw value and a mean of
 * the latest readings, both converted to the property's display units. The unit label is set once
 * at construction. Readings arrive through the property's ValueReceived event, which stays
 * subscribed until disposal with disposing true.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Devices.DeviceProperties;
using SELVEREN.Common.Units;
using DorneBex.Mvvm.ViewModel;
using MathNet.Numerics.Statistics;

namespace ELBELIA.Sprayer.ViewModels
{
    public partial class SensorViewModel : ViewModelBase
    {
        private readonly IDataSourceProperty _property;
        private readonly MovingStatistics _valueMovingAverage;
        [ObservableProperty]
        private string _averagedValue;
        [ObservableProperty]
        private string _units;
        [ObservableProperty]
        private string _value;

        public SensorViewModel(
            IDataSourceProperty property, string boomName)
        {
            BoomName = boomName;
            _property = property ?? throw new ArgumentNullException(nameof(property));
            property.ValueReceived += WhenSensorValueReceived;
            // The window holds three readings: 2, 4 and 9 give a mean of 5, and a following 3
            // drops the 2 and gives about 5.33.
            _valueMovingAverage = new MovingStatistics(3);
            Units = DevicePropertyFormatter
                .ConvertToDisplayUnitsShort(property.DevicePropertyUnits);
        }

        public string BoomName { get; }

        public string PropertyDisplayName => _property.DisplayName;

        protected override void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            _property.ValueReceived -= WhenSensorValueReceived;
        }

        private void WhenSensorValueReceived(object? sender, DevicePropertyValueReceivedEventArgs e)
        {
            // Events whose sender is not a device property are ignored.
            if (sender is not IDeviceProperty dp)
            {
                return;
            }

            var valueAsDouble = Convert.ToDouble(dp.Value);
            
            // NaN or infinite readings stay out of the window, so AveragedValue keeps reflecting
            // the last finite readings while Value still shows the raw reading.
            if (!double.IsNaN(valueAsDouble) && !double.IsInfinity(valueAsDouble))
            {
                _valueMovingAverage.Push(valueAsDouble);
            }
            
            AveragedValue = DevicePropertyFormatter
                .GetConvertedValueAsStringInDisplayUnits(
                    dp.Formatter,
                    dp.DevicePropertyUnits,
                    _valueMovingAverage.Mean);
            Value = DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(
                dp.Formatter,
                dp.DevicePropertyUnits,
                valueAsDouble);
        }
    }
}
