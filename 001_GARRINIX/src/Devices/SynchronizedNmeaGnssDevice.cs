using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SELVEREN.Common.Logging;
using GARRINIX.Devices.Configurations;
using GARRINIX.Nmea;
using GARRINIX.Positioning;

namespace GARRINIX.Devices
{
    /// <summary>
    /// A device to expose access to NMEA GNSS devices.
    /// </summary>
    public class SynchronizedNmeaGnssDevice : NmeaGnssDevice
    {
        /// <summary>
        /// Used both as the first watchdog period and as the cap on the data-rate-derived timeout,
        /// so an expected frequency never exceeds ten seconds.
        /// </summary>
        private const int DefaultTimeout = 10000;
        /// <summary>
        /// Sliding window of clock offsets in milliseconds (local minus satellite time); it never
        /// holds more than 30 samples, oldest dropped first.
        /// </summary>
        private readonly List<double> _clockOffsetAverage = new List<double>();
        private readonly ILogger _logger;
        private readonly NmeaStringSet _nmeaSet = new NmeaStringSet();
        private readonly Stopwatch _pulseStopwatch = new Stopwatch();
        private readonly Stopwatch _referenceAge = new Stopwatch();
        private System.Threading.Timer _dataWatchdog;
        private int _expectedDataFrequency;
        private int _invalidReceiveTimeCount;
        private bool _isVariableRateNmea;
        private DateTime? _lastPulseCorrection;
        private uint _positionsReceived;
        private double _referenceAverage;
        private GnssPosition _referencePosition;
        private string _syncMessage;
        private TimeSpan? _updateRate;

        /// <summary>
        /// Create a new instance of <see cref="SynchronizedNmeaGnssDevice"/> using the given
        /// <paramref name="dataProvider"/> and <see cref="ILogger"/>.
        /// </summary>
        /// <param name="dataProvider">The <see cref="IGnssDataProvider"/> to use to retrieve data.</param>
        /// <param name="logger">A logger to write log information to.</param>
        public SynchronizedNmeaGnssDevice(IGnssDataProvider dataProvider, ILogger logger)
            : base(dataProvider, logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Create a new instance of <see cref="SynchronizedNmeaGnssDevice"/> using the given <see cref="ILogger"/>.
        /// </summary>
        /// <param name="logger">A logger to write log information to.</param>
        public SynchronizedNmeaGnssDevice(ILogger logger) : base(logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Gets the average difference between the GPS date and time and the local date and time.
        /// </summary>
        /// <value>The average clock offset.</value>
        public double AverageClockOffset { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the data watchdog is disabled.
        /// </summary>
        /// <value><see langword="true" /> if the data watchdog is disabled; otherwise, <see langword="false" />.</value>
        public bool DisableDataWatchdog { get; set; }

        /// <summary>
        /// Gets a value indicating whether NMEA is coming at a variable rate.
        /// </summary>
        /// <value><see langword="true" /> if this instance is variable rate nmea; otherwise, <see langword="false" />.</value>
        public bool IsVariableRateNmea
        {
            get => _isVariableRateNmea;
            private set
            {
                _isVariableRateNmea = value;

                // Only a transition to true raises an error; setting false just clears the flag.
                if (value)
                {
                    RaiseError(
                        new GnssDeviceErrorEventArgs(
                            new InvalidDataException(Properties.Resources.NmeaIsComingAtVariableRate), false));
                }
            }
        }

        /// <summary>
        /// Occurs when an informational log that should be displayed or logged has occurred.
        /// </summary>
        /// <remarks>This message can be for informational reasons or indicate diagnostic information that is not normal.</remarks>
        public event EventHandler<NmeaEventArgs> InformationalLog;

        /// <summary>
        /// Processes an NMEA string.
        /// </summary>
        /// <param name="message">The type of NMEA message.</param>
        /// <param name="rawString">The raw message string.</param>
        /// <param name="localReceiveTime">The local receive time.</param>
        /// <param name="gpsTime">
        /// If available, the GPS time value to synchronize on. If the same value is provided between multiple
        /// messages then messages after the first will be assumed to be part of the current cluster.
        /// </param>
        protected internal override void ProcessNmeaString(string message, string rawString, DateTime localReceiveTime,
            DateTime? gpsTime)
        {
            if (!NmeaString.TryParseString(rawString, out NmeaString nmea))
            {
                _logger.DebugFormatted("Failed to parse string: {0}", rawString);
                return;
            }

            bool isNewTime = false;

            // The second clause adds nothing once the first holds, so this branch runs whenever no
            // timestamp has been captured yet, even if this message carries none.
            if (_nmeaSet.TimeStamp == null && (gpsTime == null || _nmeaSet.TimeStamp == null))
            {
                // this is our first clue as to what the time is
                if (message == _syncMessage || _syncMessage == null)
                {
                    _nmeaSet.TimeStamp = gpsTime;
                    _nmeaSet.ReceiveTime = localReceiveTime;
                    _syncMessage = message;
                }

                isNewTime = true;
            }
            else if (gpsTime != null && (gpsTime > _nmeaSet.TimeStamp && message != "ZDA"))
            {
                // The new time stamp is more recent then the current stamp
                _nmeaSet.TimeStamp = gpsTime;
                _nmeaSet.ReceiveTime = localReceiveTime;
                _syncMessage = message;
                isNewTime = true;
            }

            // Unprocessable sentences are kept aside and never reach position building, the
            // watchdog reset or position events.
            if (NmeaString.CanProcessMessage(message))
            {
                _nmeaSet.Add(nmea, localReceiveTime);

                if (nmea is GenericNmeaString)
                {
                    return; // Generic NMEA String
                }

                if (nmea is NmeaStringGga ggaString)
                {
                    RaiseGgaReceived(ggaString, localReceiveTime);
                }
            }
            else
            {
                _nmeaSet.AddOther(nmea, localReceiveTime);
                return;
            }

            _nmeaSet.RemoveStaleKeys();

            GnssPosition p = ProcessStringSet(_nmeaSet);
            // Zero or negative would make the recreated watchdog timer fire immediately or never,
            // so fall back to the default.
            if (_expectedDataFrequency <= 0)
            {
                _expectedDataFrequency = DefaultTimeout;
            }

            if (p != null)
            {
                // Only the first message of a cluster moves the clock offset and the receive time;
                // later messages inherit the cluster's receive time.
                if (isNewTime)
                {
                    if (gpsTime != null)
                    {
                        // Example: received at 12:00:00.250 for a satellite time of 12:00:00.000
                        // adds an offset of 250 ms.
                        UpdateClockOffset((localReceiveTime - gpsTime.Value).TotalMilliseconds);
                    }

                    AdjustPosition(p, _nmeaSet.ReceiveTime ?? localReceiveTime);
                    // Keep the set's receive time in step with the corrected value so the rest of
                    // the cluster uses it.
                    if (p.ReceiveTime != _nmeaSet.ReceiveTime)
                    {
                        _nmeaSet.ReceiveTime = p.ReceiveTime;
                    }
                }
                else
                {
                    p.ReceiveTime = _nmeaSet.ReceiveTime;
                }
            }

            // Recreating the timer pushes the timeout forward, so it fires only when no data
            // arrives for a full period. It only happens while a watchdog exists, which means
            // while enabled.
            System.Threading.Timer t = _dataWatchdog;
            if (t != null)
            {
                t.Dispose();

                _dataWatchdog = new System.Threading.Timer(OnWatchdogTimeout, null, _expectedDataFrequency,
                    _expectedDataFrequency);
            }

            if (p == null && Position == null)
            {
                return;
            }

            // Equivalent positions are swallowed so listeners only see changes.
            if (p != null && Position != null && GnssPosition.AreEquivalent(p, Position))
            {
                return; // There is no change to the position
            }

            Position = p;
            RaiseGnssPositionReceived(new GnssPositionReceivedEventArgs(p));
        }

        /// <summary>
        /// Handles the actual portion of disabling this device once internal flags have been checked.
        /// </summary>
        protected override void InternalDisable()
        {
            base.InternalDisable();

            _logger.Info("Disabling Snychronized NMEA GNSS Device.");
            // Cleared to null so the message path stops recreating the watchdog after disabling.
            _dataWatchdog?.Dispose();
            _dataWatchdog = null;
            Position = null;
        }

        /// <summary>
        /// Handles the actual portion of enabling this device once internal flags have been checked.
        /// </summary>
        protected override void InternalEnable()
        {
            try
            {
                _logger.Info("Enabling Synchronized NMEA GNSS Device.");
                // Every enable starts the offset and reference tracking from scratch so old data
                // cannot skew the new session.
                _clockOffsetAverage.Clear();
                _referencePosition = null;
                _referenceAge.Restart();
                _referenceAverage = 0;

                // The watchdog is created before the base enable so data arriving during enabling
                // already resets it.
                _dataWatchdog = new System.Threading.Timer(OnWatchdogTimeout, null, DefaultTimeout, DefaultTimeout);
                base.InternalEnable();
            }
            catch (Exception ex)
            {
                RaiseError(new GnssDeviceErrorEventArgs(ex, true));
                // A failed enable is rolled back so the device is not left half started.
                InternalDisable();
            }
        }

        /// <summary>
        /// Raises the <see cref="InformationalLog" /> event.
        /// </summary>
        /// <param name="e">The <see cref="NmeaEventArgs" /> instance containing the event data.</param>
        protected virtual void RaiseInformationalLog(NmeaEventArgs e)
        {
            EventHandler<NmeaEventArgs> h = InformationalLog;
            if (h != null)
            {
                h(this, e);
            }
            else
            {
                if (e.Message != null)
                {
                    _logger.Info(e.Message);
                }

                if (e.NmeaStrings != null)
                {
                    foreach (string s in e.NmeaStrings)
                    {
                        _logger.Info(s);
                    }
                }
            }
        }

        /// <summary>
        /// Raises the <see cref="InformationalLog" /> event.
        /// </summary>
        /// <param name="message">The message.</param>
        protected void RaiseInformationalLog(string message)
        {
            RaiseInformationalLog(new NmeaEventArgs(DateTime.UtcNow, null, null, null) {Message = message});
        }

        /// <summary>
        /// Processes the pulse received.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e"><see cref="EventArgs"/> containing event data.</param>
        protected override void WhenPulseReceieved(object sender, EventArgs e)
        {
            // A running stopwatch means the previous pulse was never consumed by a position; it is
            // reported but still replaced below.
            if (_pulseStopwatch.IsRunning)
            {
                // This shouldn't occur.  A second Pulse shouldn't happen before the last one is prcoessed.  If it happens, then the last one must have been stopped
                RaiseError(new GnssDeviceErrorEventArgs(
                    new InvalidDataException(
                        $"PPS signal received and previous signal from {_pulseStopwatch.ElapsedMilliseconds} ms ago had not been processed"),
                    false));
            }

            // The lock pairs with the one in the pulse correction so restart and stop never
            // interleave.
            lock (_pulseStopwatch)
            {
                _pulseStopwatch.Restart();
            }
        }

        private void AdjustPosition(GnssPosition position, DateTime receiveTime)
        {
            if (position == null)
            {
                return;
            }

            _positionsReceived++;
            // On wrap-around the count is forced past the first-position skip so processing
            // continues.
            if (_positionsReceived == 0)
            {
                _positionsReceived = 2;
            }

            // The first position has no predecessor to compare with, so it is not adjusted.
            if (_positionsReceived < 2)
            {
                return;
            }

            GnssPosition lastPosition = Position;
            if (lastPosition == null)
            {
                return;
            }

            InvalidateUpdateRate(position, lastPosition);

            if (position.ReceiveTime == null)
            {
                position.ReceiveTime = receiveTime;
            }

            // Reference update runs before the pulse correction, so a pulse, when usable, has the
            // last word on the reference.
            InvalidateReferencePosition(position);
            InvalidatePpsSignal(position);

            // Positions other than the reference are timed from it: reference receive time plus
            // the satellite-time difference. Example: reference at 10.000 s satellite, 10.120 s
            // local; a position at 11.000 s satellite gets 11.120 s local.
            if (_referencePosition != null && position != _referencePosition)
            {
                if (position.TimeStamp != null)
                {
                    TimeSpan diff = position.TimeStamp.Value - _referencePosition.TimeStamp.Value;
                    DateTime newTimeStamp = _referencePosition.ReceiveTime.Value.Add(diff);
                    position.ReceiveTime = newTimeStamp;
                }
            }
        }

        private void InvalidatePpsSignal(GnssPosition position)
        {
            if (!_pulseStopwatch.IsRunning || position.TimeStamp == null)
            {
                return;
            }

            // The fractional second of the fix is how far past the pulse the satellite time lies.
            int ms = position.TimeStamp.Value.Millisecond;

            lock (_pulseStopwatch)
            {
                _pulseStopwatch.Stop();

                // Pulses older than 950 ms are rejected because they may belong to the previous
                // second.
                if (_pulseStopwatch.ElapsedMilliseconds > 950) // Due to latency, the PPS signal may be detected after the time has already passed causing complications with trying to use it
                {
                    RaiseError(new GnssDeviceErrorEventArgs(
                        new InvalidDataException($"PPS was too old ({_pulseStopwatch.ElapsedMilliseconds} ms) to use"),
                        false));
                    return;
                }

                // Example: pulse 300 ms ago and a fix at .100 s gives a 200 ms difference, so
                // receive time moves 200 ms earlier.
                TimeSpan receiveDiff = _pulseStopwatch.Elapsed.Subtract(TimeSpan.FromMilliseconds(ms));
                _referencePosition = position;
                position.ReceiveTime = position.ReceiveTime?.Subtract(receiveDiff) ?? DateTime.UtcNow.Subtract(receiveDiff);
                _lastPulseCorrection = DateTime.UtcNow;
            }
        }

        private void InvalidateReferencePosition(GnssPosition position)
        {
            // A reference younger than 1.5 s is kept, so the reference changes at most about once
            // per update cycle.
            if (_referencePosition != null && _referencePosition.GetElapsedTime().TotalSeconds < 1.5)
            {
                return; // Try not to change the position more than once per cycle!
            }

            // Seeding the window here keeps the average below from running on an empty list,
            // though that call adds nothing before four positions.
            if (_clockOffsetAverage.Count == 0)
            {
                UpdateClockOffset(position);
            }

            if (_clockOffsetAverage.Count == 0)
            {
                return;
            }

            double average = _clockOffsetAverage.Average();
            AverageClockOffset = average;

            if (_positionsReceived <= 3)
            {
                return; // Need a couple datapoints to work with to determine a time threshold
            }

            double avgDiff = Math.Abs(_referenceAverage - average);
            // Drift under 12 ms from the offset at reference time does not justify a new
            // reference.
            if (avgDiff < 12 && _referencePosition != null)
            {
                return;
            }

            double offset = Math.Abs(position.ClockOffset.Value.TotalMilliseconds - average);
            _logger.DebugFormatted("New Avg: {0:N2}.  Current Diff: {1:N2}", average, offset);
            // A position within 15 ms of the average becomes the new reference as is.
            if (offset < 15) // The difference in arrival time is not too much to worry about.  Use the new reference point
            {
                UpdateReferencePosition(position, average);
                return;
            }

            // A position off by 15 ms or more is only used when the average has drifted more than
            // 50 ms; its receive time is then rebuilt from satellite time plus the average.
            if (avgDiff > 50) // The number went significantly off.  Time to update it
            {
                _logger.DebugFormatted("New Avg: {0:N2}.", average);
                position.ReceiveTime = position.TimeStamp.Value.AddMilliseconds(average);
                UpdateReferencePosition(position, average);
            }
        }

        private void InvalidateUpdateRate(GnssPosition position, GnssPosition lastPosition)
        {
            // Monitor to determine whether or not the update rate has changed
            if (lastPosition.TimeStamp == null || position.TimeStamp == null)
            {
                return;
            }

            TimeSpan diff = position.TimeStamp.Value - lastPosition.TimeStamp.Value;
            if (diff == TimeSpan.Zero)
            {
                return;
            }

            // A gap over 2 s is treated as dropped data, not as a rate, and the known rate is
            // forgotten.
            if (diff.TotalSeconds > 2)
            {
                RaiseError(
                    new GnssDeviceErrorEventArgs(
                        new InvalidDataException(
                            $"Update rate is {diff.TotalSeconds} s which is larger than expected between positions"),
                        false));
                _updateRate = null;
                return;
            }

            if (diff != _updateRate && _updateRate != null)
            {
                RaiseInformationalLog(
                    new NmeaEventArgs
                    {
                        Message = string.Format(Properties.Resources.UpdateRateChanged,
                            diff.TotalMilliseconds, _updateRate.Value.TotalMilliseconds)
                    });
            }

            if (diff.TotalMilliseconds > 0)
            {
                _updateRate = diff;
                // The timeout is three update periods clamped to 1 to 10 s. Example: a 200 ms rate
                // gives 600 ms, raised to 1000 ms.
                int milliseconds = (int)(diff.TotalMilliseconds * 3);
                milliseconds = Math.Min(milliseconds, DefaultTimeout);
                milliseconds = Math.Max(1000, milliseconds);
                _expectedDataFrequency = milliseconds;
            }
            else if (diff.TotalMilliseconds < 0)
            {
                _updateRate = null;
            }
        }

        private void OnWatchdogTimeout(object state)
        {
            if (!IsEnabled || IsPaused)
            {
                return;
            }

            GnssPosition p = Position;

            // Also fires when no position has been produced yet.
            if (p == null || p.GetElapsedTime().TotalMilliseconds > Math.Max(50, _expectedDataFrequency))
            {
                // Timeout!  Something is wrong with it
                if (FixQuality != FixQuality.Invalid)
                {
                    _logger.Warn("Timeout receiving NMEA data");

                    // With the watchdog disabled the warning is still logged but the fix is left
                    // unchanged.
                    if (DisableDataWatchdog)
                    {
                        return;
                    }

                    RaiseError(
                        new GnssDeviceErrorEventArgs(
                            new TimeoutException(string.Format(Properties.Resources.NMEADataTimeout,
                                _expectedDataFrequency)),
                            false));
                    FixQuality = FixQuality.Invalid;
                    FixType = FixType.Unknown;
                    RaiseGnssFixQualityChanged(new GnssFixQualityChangedEventArgs(FixQuality.Invalid,
                        FixType.Unknown));
                }
            }
        }

        private void UpdateClockOffset(GnssPosition position)
        {
            if (position == null || position.ClockOffset == null)
            {
                return;
            }

            // Offsets from the first three positions are skipped while timing settles.
            if (_positionsReceived < 4)
            {
                return;
            }

            double offset = position.ClockOffset.Value.TotalMilliseconds;
            UpdateClockOffset(offset);
        }

        private void UpdateClockOffset(double offset)
        {
            _clockOffsetAverage.Add(offset);
            if (_clockOffsetAverage.Count > 30)
            {
                _clockOffsetAverage.RemoveAt(0);
            }
        }

        private void UpdateReferencePosition(GnssPosition position, double averageClockOffsetAtTimeOfReference)
        {
            _referenceAge.Restart();
            _referenceAverage = averageClockOffsetAtTimeOfReference;
            _referencePosition = position;
            RaiseInformationalLog(
                new NmeaEventArgs
                {
                    Message = string.Format("New Ref. Pos. GPS: {0:HH:mm:ss.fff} Local: {1:HH:mm:ss.fff} Avg offset {2:N1}",
                        _referencePosition.TimeStamp, _referencePosition.ReceiveTime, averageClockOffsetAtTimeOfReference)
                });
        }
    }
}
