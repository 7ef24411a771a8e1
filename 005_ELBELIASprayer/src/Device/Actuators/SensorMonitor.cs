/*
 * Classifies a stream of sensor readings against a minimum and a maximum threshold and publishes
 * the result as MonitorStatus. Each reading is smoothed over the last three samples. The ratio of
 * each reading to the previous mean is averaged as well, to tell a steady signal from a changing
 * one. DetermineStatus combines the smoothed value, that steadiness test and the subclass's
 * GetExpectation to pick a status. Subclasses decide when to call EnableMonitoring and
 * DisableMonitoring, which attach and detach the handlers for the reading and for both thresholds.
 */
using ELBELIA.Devices.DeviceProperties;
using MathNet.Numerics.Statistics;
using System;

namespace ELBELIA.Sprayer.Device.Actuators
{
    public abstract class SensorMonitor : IDisposable
    {
        /// <summary>
        /// Number of samples each moving window holds, and also the divisor that derives the off
        /// level from the minimum threshold.
        /// </summary>
        private const int AveragingWindowSize = 3;
        /// <summary>
        /// Tolerance around a ratio of 1.0: a mean ratio at least 0.1 away from 1.0 counts as a
        /// changing rate.
        /// </summary>
        private const double RateChangeComparison = 0.1;
        /// <summary>
        /// Moving mean of each reading divided by the mean before it; values near 1.0 mean the
        /// signal is steady.
        /// </summary>
        private readonly MovingStatistics _rateOfChangeMovingAverage;
        private readonly MovingStatistics _sensorMovingAverage;
        private readonly object _statusLock = new object();
        private double _maxThreshold;
        private double _minThreshold;
        /// <summary>
        /// Level below which a reading counts as off, about a third of the minimum threshold.
        /// </summary>
        private double _offBelowThreshold;
        protected IDeviceSetting MaxThresholdProperty;
        protected IDeviceSetting MinThresholdProperty;

        protected SensorMonitor(
            IDataSourceProperty sensorValueProperty,
            IDeviceSetting minThresholdProperty,
            IDeviceSetting maxThresholdProperty)
        {
            MinThresholdProperty = minThresholdProperty;
            MaxThresholdProperty = maxThresholdProperty;
            SensorValueProperty = sensorValueProperty;

            _sensorMovingAverage = new MovingStatistics(AveragingWindowSize);
            _rateOfChangeMovingAverage = new MovingStatistics(AveragingWindowSize);

            // Thresholds are read once here, then kept current by the ValueReceived handlers while
            // monitoring is enabled.
            _minThreshold = Convert.ToDouble(MinThresholdProperty.Value);
            _maxThreshold = Convert.ToDouble(MaxThresholdProperty.Value);
            
            // setting the about below threshold to 1/3 of min threshold. This will be the take off range for flow.
            _offBelowThreshold = Convert.ToDouble((int)(_minThreshold / AveragingWindowSize));
            // Example: a minimum of 10 gives 10 / 3 = 3.33, truncated to 3. A minimum of 2
            // truncates to 0, so the off level falls back to the minimum itself.
            if (_offBelowThreshold == 0)
            {
                _offBelowThreshold = _minThreshold;
            }

            if (IsEnabled)
            {
                AccumulateSensorValue(Convert.ToDouble(sensorValueProperty.Value));
            }
        }

        public bool IsEnabled { get; private set; }
        public MonitoredSensorStatus MonitorStatus { get; private set; }
        protected internal IDataSourceProperty SensorValueProperty { get; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void AccumulateSensorValue(double sensorValue)
        {
            // Captured before the push, so the ratio below compares the new reading with the mean
            // of the earlier ones.
            var oldAverage = _sensorMovingAverage.Mean;

            // Drop anything that isn't a number
            if (double.IsNaN(sensorValue) || double.IsInfinity(sensorValue))
            {
                return;
            }

            _sensorMovingAverage.Push(sensorValue);

            // Wait until we have any number of samples, otherwise rate-of-change is flawed based on prior database usage
            // This allows us to calculate the rate of change and determine if we are using a resetting vs. accumulating sensor.
            if (_sensorMovingAverage.Count < 2)
            {
                return;
            }

            if (!double.IsNaN(oldAverage))
            {
                // Example with an off level of 3: a reading of 2, or a previous mean of 3, pushes
                // 1.0, which reads as steady. A reading of 22 after a mean of 20 pushes 1.1.
                if (sensorValue < _offBelowThreshold || oldAverage <= _offBelowThreshold)
                {
                    /* Below threshold.  Treat as a resetting sensor, max out the accumulator rate for the time being
                     * until it gains a moving average larger than off_below_threshold
                     */
                    _rateOfChangeMovingAverage.Push(1.0);
                }
                else
                {
                    _rateOfChangeMovingAverage.Push(sensorValue / oldAverage);
                }
            }

            // Status is evaluated only once at least two readings exist, so the first reading
            // alone never changes MonitorStatus.
            DetermineStatus();
        }

        /// <summary>
        /// Runs under a lock because reading, threshold and subclass event handlers all call it.
        /// MonitorStatus stays unchanged when there are no samples yet or when the expectation is
        /// neither On nor Off.
        /// </summary>
        protected void DetermineStatus()
        {
            lock (_statusLock)
            {
                var isRateChanging = IsRateChanging();
                var sensorAverage = _sensorMovingAverage.Mean;

                // The mean is NaN while the window is still empty.
                if (double.IsNaN(sensorAverage))
                {
                    return;
                }

                var expectation = GetExpectation();
                if (expectation == SensorValueExpectation.On)
                {
                    // While the rate is changing, only a mean above the minimum updates the
                    // status; a lower mean keeps the previous status until the signal settles.
                    if (isRateChanging)
                    { 
                        //Reset rate check on skip
                        if (sensorAverage > _maxThreshold)
                        {
                            UpdateFlowStatus(MonitoredSensorStatus.AboveThreshold);
                        }
                        else if (sensorAverage > _minThreshold)
                        {
                            UpdateFlowStatus(MonitoredSensorStatus.InRange);
                        }
                    }
                    else
                    {
                        // Steady and expected on, with min 10, max 20 and off level 3: a mean of 2
                        // is UnexpectedOff, 7 is BelowThreshold, 25 is AboveThreshold and 15 is
                        // InRange.
                        if (sensorAverage < _offBelowThreshold)
                        {
                            UpdateFlowStatus(MonitoredSensorStatus.UnexpectedOff);
                        }
                        else if (sensorAverage < _minThreshold)
                        {
                            UpdateFlowStatus(MonitoredSensorStatus.BelowThreshold);
                        }
                        else if (sensorAverage > _maxThreshold)
                        {
                            UpdateFlowStatus(MonitoredSensorStatus.AboveThreshold);
                        }
                        else
                        {
                            UpdateFlowStatus(MonitoredSensorStatus.InRange);
                        }
                    }
                }
                else if (expectation == SensorValueExpectation.Off)
                {
                    if (isRateChanging)
                    {
                        //Reset rate check on skip
                        if (sensorAverage > _maxThreshold)
                        {
                            UpdateFlowStatus(MonitoredSensorStatus.AboveThreshold);
                        }
                        else if (sensorAverage > _minThreshold)
                        {
                            UpdateFlowStatus(MonitoredSensorStatus.InRange);
                        }
                    }
                    else
                    {
                        // Steady and expected off: any mean above the off level reports
                        // UnexpectedOn, even one below the minimum.
                        if (sensorAverage <= _offBelowThreshold)
                        {
                            UpdateFlowStatus(MonitoredSensorStatus.Off);
                        }
                        else
                        {
                            UpdateFlowStatus(MonitoredSensorStatus.UnexpectedOn);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removing a handler that was never attached does nothing, so this may be called whether
        /// or not monitoring is on.
        /// </summary>
        protected void DisableMonitoring()
        {
            SensorValueProperty.ValueReceived -= WhenSensorValueChanges;
            MinThresholdProperty.ValueReceived -= WhenMinThresholdChanges;
            MaxThresholdProperty.ValueReceived -= WhenMaxThresholdChanges;
            UpdateIsEnabled(false);
        }

        protected abstract SensorValueExpectation GetExpectation();

        /// <summary>
        /// Only managed disposal detaches the handlers; the finalizer path returns at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            DisableMonitoring();
        }

        protected void EnableMonitoring()
        {
            // Detaching first keeps each handler attached at most once when EnableMonitoring is
            // called again.
            DisableMonitoring();
            SensorValueProperty.ValueReceived += WhenSensorValueChanges;
            MinThresholdProperty.ValueReceived += WhenMinThresholdChanges;
            MaxThresholdProperty.ValueReceived += WhenMaxThresholdChanges;
            UpdateIsEnabled(true);
        }

        public event EventHandler? IsEnabledChanged;

        /// <summary>
        /// Example: ratios 1.0, 1.05 and 1.2 average 1.083, which is within 0.1 of 1.0, so the rate
        /// is steady. Ratios 1.2, 1.1 and 1.3 average 1.2 and count as changing.
        /// </summary>
        bool IsRateChanging()
        {
            // Wait until we have any number of samples, otherwise rate-of-change is flawed based on prior database usage
            if (_rateOfChangeMovingAverage.Count < 2)
            {
                // Assume we have a changing rate until data tells us otherwise
                return true;
            }

            return Math.Abs(_rateOfChangeMovingAverage.Mean - 1.0) >= RateChangeComparison;
        }

        public event EventHandler? MonitorStatusChanged;

        /// <summary>
        /// Raises MonitorStatusChanged only on an actual change, so repeated evaluations with the
        /// same outcome raise nothing.
        /// </summary>
        void UpdateFlowStatus(MonitoredSensorStatus status)
        {
            if (MonitorStatus == status)
            {
                return;
            }

            MonitorStatus = status;
            MonitorStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        void UpdateIsEnabled(bool isEnabled)
        {
            if (isEnabled == IsEnabled)
            {
                return;
            }

            IsEnabled = isEnabled;
            IsEnabledChanged?.Invoke(this, EventArgs.Empty);
        }

        protected void WhenMaxThresholdChanges(object? sender, DevicePropertyValueReceivedEventArgs e)
        {
            // A new maximum is applied to the existing samples straight away instead of waiting
            // for the next reading.
            _maxThreshold = Convert.ToDouble(e.Value);
            DetermineStatus();
        }

        protected void WhenMinThresholdChanges(object? sender, DevicePropertyValueReceivedEventArgs e)
        {
            _minThreshold = Convert.ToDouble(e.Value);
            // Here the off level is the exact third of the new minimum; for example, a minimum of
            // 10 gives 3.33.
            _offBelowThreshold = (_minThreshold / AveragingWindowSize);
            DetermineStatus();
        }

        protected void WhenSensorValueChanges(object? sender, DevicePropertyValueReceivedEventArgs e)
        {
            // NaN readings are dropped here; infinities are dropped inside AccumulateSensorValue.
            var value = Convert.ToDouble(e.Value);
            if (double.IsNaN(value))
            {
                return;
            }

            AccumulateSensorValue(value);
        }
    }
}
