using SELVEREN.Common;
using GARRINIX.Geometry;
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using GARRINIX.Units;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using ELBELIA.Gnss.Plugin.Views;

namespace GARRINIX.Devices
{
    public class NmeaEmulator : IGnssDataProvider
    {
        #region Constants
        private const int RequestedPrecision = 1;
        #endregion

        #region Fields
        private readonly Random _random;
        private readonly HighPrecisionTimer _timer;
        private double _heading;
        private bool _isEnabled;
        private DateTime _lastDataStamp;
        private IEmulatorNavigator _navigator;
        private GnssPosition _position;
        private Speed _speed;
        private NmeaEmulatorState _state;
        private readonly object _startStopLock = new object();
        #endregion

        #region Constructor
        /// <summary>
        /// Creates a new instance of the NmeaEmulator class.
        /// </summary>
        /// <param name="updateRate">How often DataReceived should raise the NMEA sentences</param>
        /// <param name="navigator">an instance of an object that implements IEmulatorNavigator. If null, receiver will start a static position.</param>
        /// <param name="initialPosition">The initial position the receiver will start at.</param>
        public NmeaEmulator(int updateRate, IEmulatorNavigator navigator, GnssPosition initialPosition)
        {
            // The timer interval is 1000 / updateRate milliseconds, for example 100 ms at 10
            // updates per second. An updateRate of 0 throws DivideByZeroException, and rates above
            // 1000 give a 0 ms interval.
            _timer = new HighPrecisionTimer(1000 / updateRate, OnTick, null);
            _random = new Random();
            EmulatedFixQuality = FixQuality.DGPS;
            Navigator = navigator;
            // The emulator starts paused. Ticks still emit sentences, but the navigator is not
            // advanced and the reported speed is 0.
            State = NmeaEmulatorState.Paused;
            UpdateRate = updateRate;
            Position = initialPosition;
            // The timestamp is seeded here so that the first tick's elapsed time is measured from
            // construction.
            _lastDataStamp = DateTime.Now;
        }
        #endregion

        #region Events



        /// <summary>
        /// Raised when we have new data to our device.
        /// </summary>
        public event EventHandler<GnssDataReceivedEventArgs> DataReceived;

        /// <summary>
        /// Raised when receiver recorded new pulse
        /// </summary>
        public event EventHandler PulseReceived;

        public event EventHandler<GnssDeviceErrorEventArgs> Error;

        public event EventHandler<bool> IsEnabledChanged;

        /// <summary>
        /// Raised when we the emulated Heading has changed
        /// </summary>
        public event EventHandler<EmulatorHeadingChangedEventArgs> HeadingChanged;

        /// <summary>
        /// Raised when we the emulated NmeaEmulatorPosition has changed
        /// </summary>
        public event EventHandler<EmulatorPositionChangedEventArgs> PositionChanged;

        /// <summary>
        /// Raised when we the emulated Speed has changed
        /// </summary>
        public event EventHandler<EmulatorSpeedChangedEventArgs> SpeedChanged;

        /// <summary>
        /// Raised when we the emulated State has changed
        /// </summary>
        public event EventHandler<ValueChangedEventArgs<NmeaEmulatorState>> StateChanged;
        #endregion

        #region IGnssDataProvider

        /// <summary>
        /// Shuts down the device
        /// </summary>
        public void Disable()
        {
            // Enable, Disable, the ticks and the pause state all share one lock, so a tick never
            // overlaps a state change.
            lock (_startStopLock)
            {
                if (!IsEnabled) return;
                _timer.Stop();
                IsEnabled = false;
            }
        }

        /// <summary>
        /// Turns on the device and starts listening for streams
        /// </summary>
        public void Enable()
        {
            lock (_startStopLock)
            {
                if (IsEnabled) return;
                _timer.Start();
                IsEnabled = true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the channel has been turned on and
        /// is ready for use.
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            private set
            {
                _isEnabled = value;
                // IsEnabledChanged is raised on every assignment, including one that does not
                // change the value. Because it is raised inside the lock, handlers must not call
                // back in from another thread that waits on the lock.
                IsEnabledChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Sends a command to the device
        /// </summary>
        /// <remarks>Not used in this device</remarks>
        /// <param name="data">Raw byte array</param>
        public void SendCommand(byte[] data)
        {
            // Not used
        }

        /// <summary>
        /// Sends a command to the device
        /// </summary>
        /// <remarks>Not used in this device</remarks>
        /// <param name="text">the text to send</param>
        public void SendCommand(string text)
        {
            // Not used
        }
        #endregion


        #region Private Methods
        /// <summary>
        /// Takes an NMEA sentence and calculates its checksum, appending that to the terminated sentence.
        /// </summary>
        /// <param name="sentence">The sentence to modify.</param>
        /// <returns>Terminated, checksummed sentence.</returns>
        [Localizable(false)]
        private static string AddChecksumAndNewline(string sentence)
        {
            // The checksum covers the sentence as given, and the suffix is two upper-case hex
            // digits followed by CRLF. For example, a checksum of 10 appends "*0A\r\n".
            return sentence + String.Format("*{0:X2}\r\n", NmeaString.CalculateChecksum(sentence));
        }

        /// <summary>
        /// Applies the variation in heading based on HeadingVariation and returns the result
        /// </summary>
        /// <param name="heading">A true heading corresponding to an NmeaEmulatorPosition</param>
        /// <returns>A slightly-different heading value</returns>
        private double ApplyHeadingVariation(double heading)
        {
            // The delta is uniform in [-HeadingVariation, +HeadingVariation). For example, with a
            // variation of 10 a heading of 90 comes out between 80 and 100.
            double headingDelta = ((_random.NextDouble() * 2) - 1) * HeadingVariation;
            return heading + headingDelta;
        }

        /// <summary>
        /// Applies the variation in NmeaEmulatorPosition based on PositionVariation and returns
        /// the computed coordinate.
        /// </summary>
        /// <param name="position">The original NmeaEmulatorPosition</param>
        /// <returns>A slightly-different coordinate.</returns>
        private GnssPosition ApplyPositionVariation(GnssPosition position)
        {
            double randomHeading = _random.NextDouble() * 360;
            double randomDistance = _random.NextDouble() * PositionVariation;

            // The jittered point lies in a random direction at a random distance from zero to
            // PositionVariation. The distance units are those expected by GreatCircle.
            return GreatCircle.GetDestinationCoordinate(position, randomHeading, randomDistance);
        }

        /// <summary>
        /// Generates a GGA sentence based on the existing emulated device state
        /// </summary>
        /// <returns></returns>
        [Localizable(false)]
        private string GenerateGga()
        {
            GnssPosition jittered = ApplyPositionVariation(Position);

            // Degrees and minutes are formatted as ddmm.mmmmmmmmm. For example, latitude -45.5
            // gives "4530.000000000", and the hemisphere is written separately.
            var latDeg = string.Format(
                "{0:D2}{1:00.000000000}",
                (int)Math.Abs(jittered.Latitude),
                (Math.Abs(jittered.Latitude) - Math.Abs((int)jittered.Latitude)) * 60);

            // Longitude uses three degree digits. For example, 7.25 gives "00715.000000000".
            var lonDeg = string.Format(
                "{0:D3}{1:00.000000000}",
                (int)Math.Abs(jittered.Longitude),
                (Math.Abs(jittered.Longitude) - Math.Abs((int)jittered.Longitude)) * 60);

            // The hemisphere letters come from the unjittered Position, while the digits come from
            // the jittered point. Near the equator or the meridian, the two can disagree in sign.
            var result = string.Format(
                "$GPGGA,{0:HHmmss.ff},{1},{2},{3},{4},{5},05,1.5,0,M,0,M,,",
                _lastDataStamp.ToUniversalTime(),
                latDeg,
                Position.Latitude < 0 ? "S" : "N",
                lonDeg,
                Position.Longitude < 0 ? "W" : "E",
                (int)EmulatedFixQuality);

            return AddChecksumAndNewline(result);
        }

        /// <summary>
        /// Generates a GSA sentence; presently just returns junk because GSA sentences are not
        /// implemented and nothing would interpret it.
        /// </summary>
        /// <returns>Junk</returns>
        [Localizable(false)]
        private string GenerateGsa()
        {
            // This is a constant sentence, and only its checksum is computed.
            var result = "$GPGSA,A,3,07,02,26,27,09,04,15, , , , , ,1.8,1.0,1.5";
            return AddChecksumAndNewline(result);
        }

        /// <summary>
        /// Returns all sentences that would be raised in an update cycle.
        /// </summary>
        /// <returns>All sentences (in string form)</returns>
        private IEnumerable<string> GenerateSentences()
        {
            // The order GGA, GSA, VTG is the order in which DataReceived fires within each tick.
            return new[]
                {
                  GenerateGga(),
                  GenerateGsa(),
                  GenerateVtg()
                };
        }

        /// <summary>
        /// Generates a VTG sentence based on the existing emulated device state
        /// </summary>
        /// <returns>A checksummed, terminated NMEA VTG sentence</returns>
        [Localizable(false)]
        private string GenerateVtg()
        {
            // Make it look more realistic by jittering the heading
            double jitteredHeading = ApplyHeadingVariation(Heading);

            // Magnetic heading and speed are reported without jitter. Speed is 0 while the
            // emulator is paused.
            var result =
                string.Format(
                    "$GPVTG,{0:0.00},T,{1:0.00},M,{2:0.00},N,{3:0.00},K",
                    jitteredHeading,  // True Heading
                    MagneticHeading,  // Magnetic Heading
                    Speed.Knots,  // Knots
                    Speed.KilometersPerHour);  // Kilometers per hour

            return AddChecksumAndNewline(result);
        }

        /// <summary>
        /// The heading has changed
        /// </summary>
        private void HandleHeadingChanged(object sender, ValueChangedEventArgs<double> e)
        {
            HeadingChanged?.Invoke(this, new EmulatorHeadingChangedEventArgs(e.NewValue));
        }

        /// <summary>
        /// The speed has changed
        /// </summary>
        private void HandleSpeedChanged(object sender, ValueChangedEventArgs<double> e)
        {
            SpeedChanged?.Invoke(this, new EmulatorSpeedChangedEventArgs(new Speed(e.NewValue)));
        }

        /// <summary>
        /// Advances the navigator on each timer tick while running and raises the generated sentences.
        /// </summary>
        /// <param name="param">Timer state, not used</param>
        private void OnTick(object param)
        {
            lock (_startStopLock)
            {
                var now = DateTime.Now;
                // The elapsed time is measured even while paused, but Unpause resets the timestamp
                // so the navigator does not jump forward by the paused time.
                var elapsedSeconds = now.Subtract(_lastDataStamp).TotalSeconds;
                _lastDataStamp = now;

                if (Navigator != null && State == NmeaEmulatorState.Running)
                {
                    var previousPosition = Position;
                    var update = Navigator.Update(elapsedSeconds, Position);
                    // Setting Position already raises PositionChanged when the value differs. The
                    // check below can raise the same event a second time.
                    Position = update.Item1;
                    Speed = new Speed(update.Item2);
                    Heading = update.Item3;
                    if (Position != previousPosition)
                        RaisePositionChanged(Position);
                }

                var sentences = GenerateSentences();
                foreach (var sentence in sentences)
                {
                    // Sentences are raised while the lock is held, so handlers block Enable,
                    // Disable, Pause and Unpause until they return.
                    DataReceived?.Invoke(this, new GnssDataReceivedEventArgs(sentence));
                }
            }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the Fix Quality includedin GGA strings
        /// </summary>
        public FixQuality EmulatedFixQuality { get; set; }

        /// <summary>
        /// Gets or sets the emulated Magnetic Variation
        /// </summary>
        public double EmulatedMagneticVariation { get; set; }

        /// <summary>
        /// Gets the actual heading (as opposed to the jittered heading eminating from NMEA sentences)
        /// </summary>
        public double Heading
        {
            get
            {
                var hceNav = Navigator as IHeadingChangeableNavigatorEmulator;
                // A navigator that can change heading owns the heading. The local field is only
                // used when there is no such navigator.
                return hceNav != null ? hceNav.Heading : _heading;
            }
            private set
            {
                var hceNav = Navigator as IHeadingChangeableNavigatorEmulator;
                if (hceNav != null)
                {
                     hceNav.Heading = value;
                }
                else
                _heading = value;
            }
        }

        /// <summary>
        /// Gets the variation in heading.  (10 is +/-5 from the current Heading value)
        /// </summary>
        public double HeadingVariation { get; set; }

        /// <summary>
        /// Gets the internal speed
        /// </summary>
        public Speed InternalSpeed
        {
            get
            {
                var sceNav = Navigator as ISpeedChangeableNavigatorEmulator;
                // A navigator that can change speed stores the value in meters per second, and
                // this property wraps it in a new Speed.
                return new Speed(sceNav != null ? sceNav.Speed : _speed.MetersPerSecond);
            }
            private set
            {
                var sceNav = Navigator as ISpeedChangeableNavigatorEmulator;
                if (sceNav != null)
                {
                    sceNav.Speed = value.MetersPerSecond;
                }
                else {
                    // Without such a navigator, SpeedChanged is raised only on a real change. With
                    // one, the event comes from the navigator's own SpeedChanged through
                    // HandleSpeedChanged.
                    if (_speed == value) return;
                    _speed = value;
                    SpeedChanged?.Invoke(this, new EmulatorSpeedChangedEventArgs(value));
                }
            }
        }

        /// <summary>
        /// Gets the current Magnetic Heading (emulated)
        /// </summary>
        public double MagneticHeading => Heading - EmulatedMagneticVariation;

        /// <summary>
        /// Gets the current navigator
        /// </summary>
        public IEmulatorNavigator Navigator
        {
            get => _navigator;
            private set
            {
                // The handlers are detached from the outgoing navigator so that it stops raising
                // events through this emulator.
                var sceNav = _navigator as ISpeedHeadingEmulatorNavigator;
                if (sceNav != null)
                {
                    sceNav.SpeedChanged -= HandleSpeedChanged;
                    sceNav.HeadingChanged -= HandleHeadingChanged;
                }

                _navigator = value;

                sceNav = _navigator as ISpeedHeadingEmulatorNavigator;
                if (sceNav != null)
                {
                    sceNav.SpeedChanged += HandleSpeedChanged;
                    sceNav.HeadingChanged += HandleHeadingChanged;
                }
            }
        }

        /// <summary>
        /// Gets the current emulated position
        /// </summary>
        public GnssPosition Position
        {
            get => _position;
            // ReSharper disable once MemberCanBePrivate.Local
            set
            {
                // PositionChanged is raised only when the new value differs by the != operator of
                // GnssPosition.
                if (_position != value)
                {
                    _position = value;
                    RaisePositionChanged(value);
                }
            }
        }

        /// <summary>
        /// Gets the variation in position
        /// </summary>
        public double PositionVariation { get; set; }

        /// <summary>
        /// Gets the display speed of the device (incase we muck with it later aesthetically)
        /// </summary>
        public Speed Speed
        {
            // While paused, speed always reads as 0, whatever the navigator holds.
            get => State == NmeaEmulatorState.Paused
                ? new Speed(0)
                : InternalSpeed;
            // ReSharper disable once UnusedMember.Local
            private set
            {
                // InternalSpeed reads the navigator's speed when the navigator holds it.
                if (InternalSpeed == value) return;
                InternalSpeed = value;
            }
        }

        /// <summary>
        /// Gets the emulated "state" of the device
        /// </summary>
        public NmeaEmulatorState State
        {
            get => _state;
            private set
            {
                NmeaEmulatorState oldState = _state;
                _state = value;
                // StateChanged is raised on every assignment, including a repeated Pause, with
                // both the old and new values.
                StateChanged?.Invoke(this, new ValueChangedEventArgs<NmeaEmulatorState>(value, oldState));
            }
        }

        /// <summary>
        /// Gets how often this device will emulate raising sentences.
        /// </summary>
        public int UpdateRate { get; }

        /// <summary>
        /// Gets the speed of the device
        /// </summary>
        public Speed Velocity
        {
            get => Speed;
            set => Speed = value;
        }
        #endregion


        #region Public Methods
        /// <summary>
        /// Move the device back in stasis.
        /// </summary>
        public void Pause()
        {
            lock (_startStopLock)
            {
                State = NmeaEmulatorState.Paused;
            }
        }

        /// <summary>
        /// Pauses the device and resets it and its navigator to the given position.
        /// </summary>
        public async Task Reset(GnssPosition position)
        {
            // Pause it for now
            Pause();
            Position = position;
            // If there is no navigator, Navigator is null here and this call throws
            // NullReferenceException.
            await Navigator.Reset(position);
        }

        public void SetNavigator(IEmulatorNavigator navigator)
        {
            Navigator = navigator;
        }

        /// <summary>
        /// Resumes from a paused state
        /// </summary>
        public void Unpause()
        {
            lock (_startStopLock)
            {
                State = NmeaEmulatorState.Running;
                // The timestamp is reset so that the first running tick measures only the time
                // since resuming.
                _lastDataStamp = DateTime.Now;
            }
        }
        #endregion

        /// <summary>
        /// Fires the PositionChanged event.
        /// </summary>
        /// <param name="position"></param>
        private void RaisePositionChanged(GnssPosition position)
        {
            PositionChanged?.Invoke(this, new EmulatorPositionChangedEventArgs(position));
        }

        #region EventArgs

        /// <summary>
        /// Eventargs wrapper for fired position change events
        /// </summary>
        public class EmulatorPositionChangedEventArgs : EventArgs
        {
            public EmulatorPositionChangedEventArgs(GnssPosition newPosition)
            {
                NewPosition = newPosition;
            }

            /// <summary>
            /// Gets the new NmeaEmulatorPosition
            /// </summary>
            public GnssPosition NewPosition { get; }
        }

        /// <summary>
        /// Eventargs wrapper for speed change events
        /// </summary>
        public class EmulatorSpeedChangedEventArgs : EventArgs
        {
            public EmulatorSpeedChangedEventArgs(Speed speed)
            {
                Speed = speed;
            }

            public Speed Speed { get; }
        }

        /// <summary>
        /// Eventargs wrapper for heading change events
        /// </summary>
        public class EmulatorHeadingChangedEventArgs : EventArgs
        {
            public EmulatorHeadingChangedEventArgs(double heading)
            {
                Heading = heading;
            }

            public double Heading { get; }
        }

        /// <summary>
        /// Enum values for the state of the device
        /// </summary>
        public enum NmeaEmulatorState
        {
            /// <summary>
            /// Device travels and raises events
            /// </summary>
            Running,
            /// <summary>
            /// No travel, no events, only pulse
            /// </summary>
            Paused
        }
        #endregion
    }
}
