/*
 * Produces synthetic NMEA output as a GNSS data provider, with no receiver behind it. A periodic
 * timer calls OnTick UpdateRate times per second. Each tick advances a synthetic timestamp. While
 * Running with a navigator set, the tick also asks the navigator for the next position, speed and
 * heading. It then builds GGA, GSA and VTG sentences, appends checksums and raises DataReceived
 * once per sentence with UTF-8 bytes in pooled memory. Enable/Disable start and stop the timer,
 * while Pause/Unpause only switch State, so an enabled but paused emulator keeps emitting
 * sentences at a fixed position with zero speed. Ticks, enable/disable and pause/unpause all take
 * the same SemaphoreSlim.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Core.Timers;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using GARRINIX.Units;

namespace ELBELIA.Gnss.Plugin
{
    public class NmeaEmulator : IGnssDataProvider
    {
        /// <summary>
        /// Source of the random jitter added to heading and position in each generated sentence.
        /// </summary>
        private readonly Random _random;
        private readonly IPrecisePeriodicTimer _timer;

        private double _heading;
        private bool _isEnabled;
        /// <summary>
        /// Null until the first Unpause or tick. After that it is advanced by one period per tick
        /// rather than read from the clock, so sentence times stay evenly spaced even when ticks
        /// arrive late.
        /// </summary>
        private DateTime? _lastDataStamp;
        private IEmulatorNavigator? _navigator;
        private GnssPosition _position;
        private Speed _speed;
        private NmeaEmulatorState _state;
        private readonly SemaphoreSlim _startStopLock = new(1, 1);

        public NmeaEmulator(
            Int32 updateRate,
            IEmulatorNavigator navigator,
            GnssPosition initialPosition,
            IPreciseTimerProvider timerProvider
        )
        {
            // The period is 1000 / updateRate milliseconds, e.g. 5 Hz gives 200 ms. A rate of zero
            // gives an infinite float, which TimeSpan.FromMilliseconds rejects.
            _timer = timerProvider.CreatePrecisePeriodicTimer(OnTick, TimeSpan.FromMilliseconds(1000f / updateRate));
            _random = new Random();
            EmulatedFixQuality = FixQuality.Differential;
            // Assigned through the property rather than the field so that the navigator's speed
            // and heading events get subscribed.
            Navigator = navigator;
            State = NmeaEmulatorState.Paused;
            UpdateRate = updateRate;
            // Goes through the setter, which raises PositionChanged only when the value differs
            // from the default-initialised field.
            Position = initialPosition;
        }

        public FixQuality EmulatedFixQuality { get; set; }

        public Double EmulatedMagneticVariation { get; set; }

        public Double Heading
        {
            // Navigators that accept heading changes own the heading; the local field is used only
            // for navigators that don't.
            get => Navigator is IHeadingChangeableNavigatorEmulator emulator ? emulator.Heading : _heading;

            private set
            {
                if (Navigator is IHeadingChangeableNavigatorEmulator emulator)
                    emulator.Heading = value;
                else
                    _heading = value;
            }
        }

        public Double HeadingVariation { get; set; }

        public Speed InternalSpeed
        {
            // The navigator stores speed as a double in metres per second, so it is wrapped in a
            // new Speed on every read.
            get => new Speed(Navigator is ISpeedChangeableNavigatorEmulator emulator
                ? emulator.Speed
                : _speed.MetersPerSecond);

            private set
            {
                if (Navigator is ISpeedChangeableNavigatorEmulator emulator)
                    emulator.Speed = value.MetersPerSecond;
                else
                {
                    // Local speed raises SpeedChanged itself and skips equal values. In the
                    // navigator case the event comes through HandleSpeedChanged instead.
                    if (_speed == value)
                        return;
                    _speed = value;
                    SpeedChanged?.Invoke(this, new EmulatorSpeedChangedEventArgs(_speed));
                }
            }
        }

        /// <summary>
        /// Not normalised to 0–360: a heading of 2 with a variation of 5 yields -3.
        /// </summary>
        public Double MagneticHeading => Heading - EmulatedMagneticVariation;

        public IEmulatorNavigator? Navigator
        {
            get => _navigator;
            // Handlers are detached from the old navigator before the swap, so a replaced
            // navigator no longer raises events through this emulator.
            private set
            {
                // Unsubscribe old
                if (_navigator is ISpeedHeadingEmulatorNavigator oldNavigator)
                {
                    oldNavigator.SpeedChanged -= HandleSpeedChanged;
                    oldNavigator.HeadingChanged -= HandleHeadingChanged;
                }

                _navigator = value;

                // Subscribe new
                if (_navigator is ISpeedHeadingEmulatorNavigator newSpeedChangeableNavigatorEmulator)
                {
                    newSpeedChangeableNavigatorEmulator.SpeedChanged += HandleSpeedChanged;
                    newSpeedChangeableNavigatorEmulator.HeadingChanged += HandleHeadingChanged;
                }
            }
        }

        public GnssPosition Position
        {
            get => _position;
            set
            {
                if (_position != value)
                {
                    _position = value;
                    RaisePositionChanged(value);
                }
            }
        }


        public Double PositionVariation { get; set; }

        public Speed Speed
        {
            // Reports zero while paused, but InternalSpeed keeps its value, so speed is restored
            // on Unpause.
            get => State == NmeaEmulatorState.Paused ? new Speed(0) : InternalSpeed;

            private set
            {
                if (InternalSpeed == value)
                    return;

                InternalSpeed = value;
            }
        }

        public NmeaEmulatorState State
        {
            get => _state;
            private set
            {
                NmeaEmulatorState oldValue = _state;
                _state = value;
                // Raised on every assignment, including when the new state equals the old one.
                StateChanged?.Invoke(this, new ValueChangedEventArgs<NmeaEmulatorState>(value, oldValue));
            }
        }

        public Int32 UpdateRate { get; }

        /// <summary>
        /// Alias of Speed, so reads are also zero while paused.
        /// </summary>
        public Speed Velocity
        {
            get => Speed;
            set => Speed = value;
        }

        public event EventHandler<GnssDataReceivedEventArgs>? DataReceived;

        /// <summary>
        /// The empty accessors discard handlers; the emulator never raises PulseReceived or Error.
        /// </summary>
        public event EventHandler? PulseReceived
        {
            add { }
            remove { }
        }

        public event EventHandler<GnssDeviceErrorEventArgs>? Error
        {
            add { }
            remove { }
        }

        public Boolean IsEnabled
        {
            get => _isEnabled;
            private set
            {
                _isEnabled = value;
                IsEnabledChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public async Task Disable()
        {
            // The lock keeps concurrent Enable/Disable calls from interleaving, and the IsEnabled
            // check makes repeated calls no-ops.
            await _startStopLock.WaitAsync();
            try
            {
                if (!IsEnabled)
                    return;
                _timer.Stop();
                IsEnabled = false;
            }
            finally
            {
                _startStopLock.Release();
            }
        }

        public async Task Enable(CancellationToken? cancellationToken)
        {
            await _startStopLock.WaitAsync();
            try
            {
                if (IsEnabled)
                    return;
                _timer.Start();
                IsEnabled = true;
            }
            finally
            {
                _startStopLock.Release();
            }
        }

        public event EventHandler? IsEnabledChanged;

        /// <summary>
        /// Commands are accepted and ignored because there is no device to send them to.
        /// </summary>
        public ValueTask SendCommand(Byte[] data)
        {
            return ValueTask.CompletedTask;
        }

        public ValueTask SendCommand(string text)
        {
            return ValueTask.CompletedTask;
        }

        public void Dispose()
        {
            // Stop the ticks and drop the navigator event subscriptions
            _timer.Stop();
            // Setting null runs the setter's unsubscribe step for the current navigator.
            Navigator = null;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        [Localizable(false)]
        private static string AddChecksumAndNewline(string sentence)
        {
            var span = sentence.AsSpan();
            // Appends '*', the checksum as two uppercase hex digits, then CRLF.
            return $"{sentence}*{NmeaString.CalculateChecksum(ref span):X2}\r\n";
        }

        public event EventHandler<EmulatorHeadingChangedEventArgs>? HeadingChanged;

        /// <summary>
        /// Stops the emulator
        /// </summary>
        public void Pause()
        {
            // Taking the lock means the state cannot change partway through a tick.
            using var _ = _startStopLock.WaitAsDisposable();
            State = NmeaEmulatorState.Paused;
        }

        public event EventHandler<EmulatorPositionChangedEventArgs>? PositionChanged;

        /// <summary>
        /// Reset the navigation
        /// </summary>
        /// <param name="position">Starting position</param>
        public async Task Reset(GnssPosition position)
        {
            // Reset leaves the emulator paused; Unpause must be called to move again.
            Pause();
            Position = position;

            if (Navigator != null)
                await Navigator.Reset(position);
        }

        public void SetNavigator(IEmulatorNavigator? navigator)
        {
            Navigator = navigator;
        }

        public event EventHandler<EmulatorSpeedChangedEventArgs>? SpeedChanged;

        public event EventHandler<ValueChangedEventArgs<NmeaEmulatorState>>? StateChanged;

        /// <summary>
        /// Resume the navigation
        /// </summary>
        public void Unpause()
        {
            using var _ = _startStopLock.WaitAsDisposable();
            State = NmeaEmulatorState.Running;
            // Re-syncs the sentence timestamps to the wall clock when motion resumes.
            _lastDataStamp = DateTime.UtcNow;
        }

        private double ApplyHeadingVariation(double heading)
        {
            // Uniform in [-HeadingVariation, +HeadingVariation). For example, NextDouble 0.75 with
            // variation 2 gives (1.5 - 1) * 2 = +1.
            double variation = (_random.NextDouble() * 2 - 1) * HeadingVariation;
            return heading + variation;
        }

        private GnssPosition ApplyPositionVariation(GnssPosition position)
        {
            // A random bearing and a random distance up to PositionVariation move the point to
            // somewhere inside a circle around it.
            double variationAngle = _random.NextDouble() * 360;
            double variationDistance = _random.NextDouble() * PositionVariation;
            return GeoMath.GetDestinationCoordinate(position, variationAngle, variationDistance);
        }

        [Localizable(false)]
        private string GenerateGga(DateTime timestamp)
        {
            GnssPosition adjustedPosition = ApplyPositionVariation(Position);
            // Formats as degrees then decimal minutes, e.g. 48.5 becomes "48" + 0.5 * 60 →
            // "4830.000000000". The absolute value drops the sign, which is carried by the N/S
            // letter instead.
            string latitude = $"{Math.Abs((int)adjustedPosition.Latitude):D2}{(Math.Abs(adjustedPosition.Latitude) -
                                                                                 Math.Abs(
                                                                                     (int)adjustedPosition.Latitude)) *
                                                                                60:00.000000000}";
            // Longitude uses three degree digits: -7.25 becomes "007" + "15.000000000".
            string longitude = $"{Math.Abs((int)adjustedPosition.Longitude):D3}{(Math.Abs(adjustedPosition.Longitude) -
                                                                                   Math.Abs(
                                                                                       (int)adjustedPosition
                                                                                           .Longitude)) *
                                                                                 60:00.000000000}";

            // The hemisphere letters come from the sign of Position. Satellite count 05, HDOP 1.5
            // and altitude 0 are fixed, and the time carries hundredths of a second.
            string sentence =
                $"$GPGGA,{timestamp:HHmmss.ff},{latitude},{(Position.Latitude < 0 ? "S" : "N")},{longitude},{(Position.Longitude < 0 ? "W" : "E")},{(int)EmulatedFixQuality},05,1.5,0,M,0,M,,";
            return AddChecksumAndNewline(sentence);
        }

        [Localizable(false)]
        private string GenerateGsa()
        {
            //                               1 2 3  4 5  6 7  8  9   10  11 12  13  14  15 16 17
            const string sentence = "$GPGSA,A,3,07,02,26,27,09,04,15, , , , , ,1.8,1.0,1.5";
            // A constant satellite and DOP set, so its checksum is the same on every tick.
            return AddChecksumAndNewline(sentence);
        }

        private IEnumerable<string> GenerateSentences(DateTime timestamp)
        {
            // Sent in this order, and each call draws fresh jitter.
            return new List<string> { GenerateGga(timestamp), GenerateGsa(), GenerateVtg() };
        }

        [Localizable(false)]
        private string GenerateVtg()
        {
            // Only true heading is jittered; the magnetic field uses the unjittered heading, and
            // both speed fields read zero while paused.
            var adjustedHeading = ApplyHeadingVariation(Heading);
            //                                    2  4  6  8
            string sentence =
                $"$GPVTG,{adjustedHeading:0.00},T,{MagneticHeading:0.00},M,{Speed.Knots:0.00},N,{Speed.KilometersPerHour:0.00},K";
            return AddChecksumAndNewline(sentence);
        }

        private void HandleHeadingChanged(object? sender, ValueChangedEventArgs<double> e)
        {
            // Re-raises navigator events with this emulator as the sender.
            HeadingChanged?.Invoke(this, new EmulatorHeadingChangedEventArgs(e.NewValue));
        }

        private void HandleSpeedChanged(object? sender, ValueChangedEventArgs<double> e)
        {
            SpeedChanged?.Invoke(this, new EmulatorSpeedChangedEventArgs(new Speed(e.NewValue)));
        }

        private void OnTick(TimerEventArgs e)
        {
            using var _ = _startStopLock.WaitAsDisposable();
            // Fixed per-tick step, e.g. 10 Hz gives 100 ms whatever the real delay was.
            var dataElapsedTime = 1000f / UpdateRate;
            // A tick before any Unpause seeds the stamp from the current UTC time.
            _lastDataStamp = _lastDataStamp?.AddMilliseconds(dataElapsedTime) ?? DateTime.UtcNow;
            IEnumerable<string> sentences;
            if (Navigator != null && State == NmeaEmulatorState.Running)
            {
                var previousPosition = Position;
                // The navigator receives seconds: 100 ms becomes 0.1.
                var (nextPosition, nextSpeed, nextHeading) = Navigator.Update(dataElapsedTime / 1000f, Position);
                Position = nextPosition;
                Speed = new Speed(nextSpeed);
                Heading = nextHeading;

                if (Position != previousPosition)
                    RaisePositionChanged(Position);
            }

            // The previous step always assigns a value, so the stamp cannot be null here.
            sentences = GenerateSentences(_lastDataStamp!.Value);

            foreach (string sentence in sentences)
            {
                // Emulator should always use UTF8 for NMEA sentences
                int count = Encoding.UTF8.GetByteCount(sentence);
                // Rent may return a larger buffer, so the real byte count is passed to Create
                // alongside it.
                IMemoryOwner<byte> memory = MemoryPool<byte>.Shared.Rent(count);
                Encoding.UTF8.GetBytes(sentence.AsSpan(), memory.Memory.Span);
                // The args are disposed as soon as DataReceived returns, and the rented memory
                // owner is handed to Create.
                using var eventArgs = GnssDataReceivedEventArgs.Create(memory, count);
                DataReceived?.Invoke(this, eventArgs);
            }
        }

        private void RaisePositionChanged(GnssPosition position)
        {
            PositionChanged?.Invoke(this, new EmulatorPositionChangedEventArgs(position));
        }

        /// <summary>
        /// Carries the position passed to RaisePositionChanged.
        /// </summary>
        public class EmulatorPositionChangedEventArgs : EventArgs
        {
            public EmulatorPositionChangedEventArgs(GnssPosition newPosition)
            {
                NewPosition = newPosition;
            }

            public GnssPosition NewPosition { get; }
        }

        public class EmulatorSpeedChangedEventArgs : EventArgs
        {
            public EmulatorSpeedChangedEventArgs(Speed speed)
            {
                Speed = speed;
            }

            public Speed Speed { get; }
        }

        public class EmulatorHeadingChangedEventArgs : EventArgs
        {
            public EmulatorHeadingChangedEventArgs(Double heading)
            {
                Heading = heading;
            }

            public Double Heading { get; }
        }

        /// <summary>
        /// Paused keeps ticks emitting sentences but stops navigator updates and zeroes the
        /// reported speed.
        /// </summary>
        public enum NmeaEmulatorState
        {
            Running,
            Paused
        }
    }
}
