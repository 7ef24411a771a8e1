/*
 * Runs one NTRIP correction session for a GNSS device. Connect consults the caster source table,
 * opens an NtripStream for the chosen mountpoint, and forwards each block of RTCM bytes it
 * delivers to the current data provider. ConnectionState reports Connected or Disconnected and
 * notifies on every assignment. State tracks the session: it stays Connecting until GGA sentences
 * from the device show an RTK or RTK float fix, then becomes CorrectionsApplied. Unexpected stream
 * drops are retried, and the session is given up after repeated quick drops or after a user
 * disconnect. Messages also go into a bounded status log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using SELVEREN.Common.Core.IO;
using SELVEREN.Common.Logging;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Nmea;
using GARRINIX.Positioning;

namespace GARRINIX.Ntrip
{
    public class NtripController
    {
        /// <summary>
        /// Used twice: as the number of TryReconnect attempts per drop, and as the count of quick
        /// successive drops that ends the session.
        /// </summary>
        private const int MaxReconnectAttempts = 3;
        /// <summary>
        /// Group id under which RegisterReceiverConfigurations registers the three NTRIP
        /// configurations.
        /// </summary>
        public const int NtripConfigurationGroup = int.MaxValue;

        private readonly INmeaGnssDevice _device;
        private readonly ISocketProvider _socketProvider;
        private NtripConnectionState _connectionState;
        private IGnssDataProvider _dataProvider;
        /// <summary>
        /// Set by the public Disconnect path and cleared by Connect; while it is set,
        /// OnNtripStreamDisconnected tears the session down instead of reconnecting.
        /// </summary>
        private bool _isPermanantDisconnect;
        /// <summary>
        /// Value of TotalBytesReceived at the previous throughput log, so the next log can report
        /// the bytes received since then.
        /// </summary>
        private int _lastByteCount;
        private NtripStream _ntripStream;
        private NtripState _state;
        /// <summary>
        /// Counts unexpected drops that each came less than 10 seconds after the previous one; it
        /// is reset when a drop comes later than that or when the session is given up.
        /// </summary>
        private int _subsequentDisconnects;

        /// <summary>
        /// Time since the last throughput log; it is not running until the first RTCM block
        /// arrives.
        /// </summary>
        private readonly Stopwatch _lastByteCountLog = new Stopwatch();
        /// <summary>
        /// Time since the last unexpected drop that led to a reconnect attempt. A never-started
        /// stopwatch reads zero, which the drop logic treats as no recent drop.
        /// </summary>
        private readonly Stopwatch _lastUnexpectedDisconnect = new Stopwatch();

        /// <summary>
        /// Recent log messages, capped at 200 entries by Log and guarded by a lock on the list
        /// itself.
        /// </summary>
        private readonly List<Tuple<DateTime, LogLevel, string>> _statusLog =
            new List<Tuple<DateTime, LogLevel, string>>();

        /// <inheritdoc />
        public NtripController(INmeaGnssDevice device, IGnssDataProvider dataProvider, ISocketProvider socketProvider,
                               ILogger logger)
        {
            _dataProvider = dataProvider;
            _device = device;
            // Never detached here, so a disabled device can end or deactivate the session even
            // when no stream is open.
            device.GnssPositionStatusChanged += OnGnssStatusChanged;
            _socketProvider = socketProvider;
            Logger = logger;
            _connectionState = NtripConnectionState.Disconnected;
        }

        public bool Connected { get; private set; }

        public NtripConnectionState ConnectionState
        {
            get => _connectionState;

            // Raises ConnectionStateChanged on every assignment, even when the value is unchanged,
            // so subscribers can see Disconnected reported again after Disconnected.
            set
            {
                var oldState = _connectionState;
                _connectionState = value;
                RaiseConnectionStateChanged(value, oldState);
            }
        }

        public ILogger Logger { get; }

        public NtripStartConfig StartNtripConfiguration { get; private set; }

        public NtripState State
        {
            get => _state;

            // Unlike ConnectionState, this raises StateChanged only when the value actually
            // changes.
            private set
            {
                if (_state != value)
                {
                    _state = value;
                    RaiseStateChanged();
                }
            }
        }

        public IReadOnlyList<Tuple<DateTime, LogLevel, string>> StatusLog => _statusLog;

        public int TotalBytesReceived { get; private set; }

        public void Connect(byte[] hostAddress, int port, string mountpoint, NTripAuthenticationType authenticationType,
                            NetworkCredential credentials, bool sendGga)
        {
            // Byte counters restart for each session, so TotalBytesReceived covers only the
            // current connection.
            TotalBytesReceived = 0;
            _lastByteCount = 0;
            try
            {
                // The source table lookup is advisory: any failure here is only logged, and the
                // connection still goes ahead with the caller's sendGga value.
                try
                {
                    var sourceTable = NtripSourceTable.Fetch(hostAddress, port, _socketProvider, Logger);
                    if (sourceTable != null)
                    {
                        NtripStreamDescriptor mountpointDescriptor = null;
                        foreach (var stream in sourceTable.Streams)
                        {
                            if (stream.MountPoint == mountpoint)
                            {
                                mountpointDescriptor = stream;
                                break;
                            }
                        }

                        if (mountpointDescriptor != null)
                        {
                            // A mountpoint whose descriptor requires NMEA forces GGA sending on,
                            // overriding the caller; the warning is logged only when the caller
                            // had it off.
                            if (mountpointDescriptor.NmeaRequired)
                            {
                                if (!sendGga)
                                {
                                    Log(LogLevel.Warn, "GGA is required for this caster although it was not specified");
                                }

                                sendGga = true;
                            }
                        }
                        else
                        {
                            Log(LogLevel.Warn, "Could not find {0} mount point in list of available mountpoints",
                                mountpoint);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                }

                State = NtripState.Connecting;
                // Clearing the permanent flag before the internal Disconnect below keeps it clear,
                // because only a non-internal disconnect sets it.
                _isPermanantDisconnect = false;
                _subsequentDisconnects = 0;
                Log(LogLevel.Info, "NTRIP connection initiated for mountpoint: {0}", mountpoint);

                // An existing stream is torn down first, so its handlers are detached before the
                // new stream's handlers are attached.
                if (Connected)
                {
                    Logger.WarnFormatted("NTRIP was connected previously when connect was called for mountpoint {0}",
                                         mountpoint);
                    Disconnect(true, false);
                }

                _ntripStream = new NtripStream(hostAddress, port, mountpoint, _socketProvider, authenticationType,
                                               credentials, sendGga, _device, Logger);
                _ntripStream.Disconnected += OnNtripStreamDisconnected;
                _ntripStream.RtcmDataAvailable += OnRtcmDataReceived;
                ConnectionState = NtripConnectionState.Connected;
                Connected = true;
                _device.GgaReceived += OnGgaReceived;
            }
            catch (Exception ex)
            {
                // Any failure outside the advisory lookup, such as constructing the stream, marks
                // the session Disconnected, tears down any stream as an unexpected drop, and
                // rethrows to the caller.
                Log(LogLevel.Error, ex.Message);
                State = NtripState.Disconnected;
                Disconnect(true, true);
                throw;
            }
        }

        public event EventHandler<NtripConnectionStateChangedEventArgs> ConnectionStateChanged;

        public void Disconnect()
        {
            // A user-initiated disconnect: the non-internal flag makes it permanent, and State
            // becomes Inactive even when no stream was open.
            Disconnect(false, false);
            State = NtripState.Inactive;
        }

        public event EventHandler<NtripStreamDisconnectedEventArgs> Disconnected;

        public event EventHandler<Tuple<DateTime, LogLevel, string>> LogStatusChanged;

        public void RegisterReceiverConfigurations(IConfigurationManager configurationManager)
        {
            // Registration order follows the dependencies. The mount point configuration needs the
            // NTRIP configuration for host, port and validity, and the start configuration is
            // given this controller and both of them. StartNtripConfiguration is null until this
            // method runs.
            configurationManager.RegisterGroup(NtripConfigurationGroup, Properties.Resources.NtripConfigurationGroup,
                                               ConfigurationContainer.RootGroup);
            var ntripConfig = new NtripConfiguration(_socketProvider);
            configurationManager.Register(ntripConfig, NtripConfigurationGroup);
            var ntripMountPointsConfig = new NtripMountPointsConfig(ntripConfig, _socketProvider);
            configurationManager.Register(ntripMountPointsConfig, NtripConfigurationGroup);
            StartNtripConfiguration = new NtripStartConfig(this, ntripConfig, ntripMountPointsConfig);
            configurationManager.Register(StartNtripConfiguration, NtripConfigurationGroup);
        }

        public event EventHandler StateChanged;

        public void UpdateDataProvider(IGnssDataProvider dataProvider)
        {
            // Later RTCM blocks are forwarded to the new provider.
            _dataProvider = dataProvider;
        }

        protected void Log(LogLevel level, string format, params object[] parameters)
        {
            // Formats the message with string.Format, so the parameters fill {0}, {1} and so on,
            // and stray braces in the format string make it throw.
            var message = string.Format(format, parameters);
            Log(level, message);
        }

        protected void Log(LogLevel level, string message)
        {
            // AdvancedDebug is not passed to the Logger but still reaches the status log and
            // LogStatusChanged; an unknown level throws before anything is recorded.
            switch (level)
            {
                case LogLevel.Info:
                    Logger.Info(message);
                    break;

                case LogLevel.Debug:
                    Logger.Debug(message);
                    break;

                case LogLevel.Warn:
                    Logger.Warn(message);
                    break;

                case LogLevel.Error:
                    Logger.Error(message);
                    break;

                case LogLevel.Fatal:
                    Logger.Fatal(message);
                    break;

                case LogLevel.AdvancedDebug:
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(level), level, null);
            }

            lock (_statusLog)
            {
                _statusLog.Add(new Tuple<DateTime, LogLevel, string>(DateTime.Now, level, message));
                // Keeps the newest 200 entries: adding the 201st removes the oldest.
                if (_statusLog.Count > 200)
                {
                    _statusLog.RemoveAt(0);
                }
            }

            // Raised outside the lock, with a new tuple whose timestamp is taken separately from
            // the stored entry's.
            RaiseLogStatusChanged(level, message);
        }

        /// <summary>
        /// This method will notify subscribers of the event.
        /// </summary>
        protected void RaiseLogStatusChanged(LogLevel level, string message)
        {
            RaiseLogStatusChanged(new Tuple<DateTime, LogLevel, string>(DateTime.Now, level, message));
        }

        /// <summary>
        /// This method will notify subscribers of the event.
        /// </summary>
        protected virtual void RaiseLogStatusChanged(Tuple<DateTime, LogLevel, string> e)
        {
            var handler = LogStatusChanged;
            handler?.Invoke(this, e);
        }

        /// <summary>
        /// This method will notify subscribers of the event.
        /// </summary>
        protected virtual void RaiseStateChanged()
        {
            var handler = StateChanged;
            // Without subscribers, the change is only written to the debug log.
            if (handler == null)
            {
                Logger.DebugFormatted("No handlers to listen for NTRIP state change to {0}", State);
            }
            else
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void Disconnect(bool isInternal, bool unexpected)
        {
            // Only a caller-driven disconnect makes the session permanent; internal teardowns
            // leave the reconnect logic active for later drops.
            if (!isInternal)
            {
                _isPermanantDisconnect = true;
            }

            if (_ntripStream != null)
            {
                Log(LogLevel.Info, "NTRIP disconnecting: {0}", _ntripStream.Mountpoint);
                // Handlers are detached before the stream is closed, so any Disconnected or data
                // event the stream raises while closing no longer reaches this controller.
                _ntripStream.Disconnected -= OnNtripStreamDisconnected;
                _ntripStream.RtcmDataAvailable -= OnRtcmDataReceived;
                _device.GgaReceived -= OnGgaReceived;
                // The stream is closed only while Connected, and Connected is cleared right after,
                // so a later teardown skips the close.
                if (Connected)
                {
                    _ntripStream.Disconnect();
                    Connected = false;
                }

                _ntripStream = null;

                ConnectionState = NtripConnectionState.Disconnected;
                RaiseDisconnected(unexpected);
            }
            else
            {
                // With no stream, nothing is raised; a warning appears only if Connected was still
                // set.
                if (Connected)
                {
                    Logger.Warn("NTRIP strip was null when disconnect requested");
                }
            }
        }

        private void OnGgaReceived(object sender, NmeaGgaStringEventArgs e)
        {
            if (Connected)
            {
                // RTK and RTK float fixes mean corrections are in use, while Invalid and plain GPS
                // fall back to Connecting; other fix qualities leave State unchanged.
                switch (e.GgaString.FixQuality)
                {
                    case FixQuality.RTK:
                    case FixQuality.RTKFloat:
                        State = NtripState.CorrectionsApplied;
                        break;

                    case FixQuality.Invalid:
                    case FixQuality.GPS:
                        State = NtripState.Connecting;
                        break;
                }
            }
            else
            {
                State = NtripState.Disconnected;
                Logger.Warn("GGA received but NTRIP was not connected");
            }
        }

        private void OnGnssStatusChanged(object sender, GnssPositionStatusChangedEventArgs e)
        {
            // Only the Disabled status matters. An open session is ended through the public
            // Disconnect, which makes it permanent, and a closed one is just moved to Inactive.
            if (e.Status == GnssPositionStatus.Disabled)
            {
                if (Connected)
                {
                    Disconnect();
                    Log(LogLevel.Info, "Device disconnected so NTRIP connection was disconnected");
                }
                else
                {
                    if (State != NtripState.Inactive)
                    {
                        State = NtripState.Inactive;
                        Log(LogLevel.Info, "Device disconnected so NTRIP connection set to inactive");
                    }
                }
            }
        }

        private void OnNtripStreamDisconnected(object sender, NtripStreamDisconnectedEventArgs args)
        {
            // After a user disconnect, every drop is final and is torn down as permanent.
            if (_isPermanantDisconnect)
            {
                Disconnect(false, args.Unexpected);
                ConnectionState = NtripConnectionState.Disconnected;
                return;
            }

            if (args.Unexpected)
            {
                // Trace with each reconnect succeeding and drops at 0 s, 4 s, 8 s and 12 s. The
                // first drop reads a never-started stopwatch (0 ms), so the count is reset. Each
                // later drop is under 10000 ms after the last restart and raises the count to 1, 2
                // and then 3, which reaches MaxReconnectAttempts and ends the session without
                // retrying.
                if (_lastUnexpectedDisconnect.ElapsedMilliseconds > 0
                    && _lastUnexpectedDisconnect.ElapsedMilliseconds < 10000)
                {
                    _subsequentDisconnects++;

                    if (_subsequentDisconnects >= MaxReconnectAttempts)
                    {
                        // Logged before Disconnect, because Disconnect sets _ntripStream to null.
                        Log(LogLevel.Warn,
                            "Cannot maintain NTRIP connection for mount point: "
                            + _ntripStream.Mountpoint);
                        Disconnect(true, true);
                        ConnectionState = NtripConnectionState.Disconnected;
                        _subsequentDisconnects = 0;
                        // Reset stops the stopwatch at zero, so the next drop starts a fresh
                        // count.
                        _lastUnexpectedDisconnect.Reset();
                        return;
                    }
                }
                else
                {
                    _subsequentDisconnects = 0;
                }

                // A disabled receiver ends the session without retries, and the stopwatch is not
                // restarted in this case.
                if (!_device.IsEnabled)
                {
                    Log(LogLevel.Warn, "NTRIP connection lost because receiver is no longer connected");
                    Disconnect(true, true);
                    return;
                }

                // Restarted before the retries, so the next drop's 10-second window is measured
                // from this one.
                _lastUnexpectedDisconnect.Restart();

                Log(LogLevel.Warn, "NTRIP connection lost, attempting to reconnect.");

                // Makes up to three TryReconnect calls with 100 ms waits between them (at most two
                // waits), blocking the calling thread throughout.
                for (int attempt = 0; attempt < MaxReconnectAttempts; attempt++)
                {
                    var didReconnect = _ntripStream.TryReconnect();
                    if (didReconnect)
                    {
                        Logger.InfoFormatted("NTRIP connection restored for mountpoint: {0}.", _ntripStream.Mountpoint);

                        return;
                    }

                    if (attempt != MaxReconnectAttempts - 1)
                    {
                        Task.Delay(100).Wait();
                    }
                }

                ConnectionState = NtripConnectionState.Disconnected;

                // Logged while _ntripStream is still set, because the Disconnect that follows
                // clears it.
                Log(LogLevel.Warn, "Failed to restore NTRIP connection for mountpoint: {0}.", _ntripStream.Mountpoint);
                Disconnect(true, true);
            }
            else
            {
                // An expected drop ends the session as Inactive through RaiseDisconnected, without
                // retrying.
                ConnectionState = NtripConnectionState.Disconnected;
                Disconnect(true, false);
            }
        }

        private void OnRtcmDataReceived(object sender, RtcmDataAvailableEventArgs args)
        {
            // Bytes are passed on unchanged to whichever provider was last set by the constructor
            // or UpdateDataProvider.
            _dataProvider.SendCommand(args.Data);
            TotalBytesReceived += args.Data.Length;
            // Throughput is logged on the first block and after that only once more than 5 seconds
            // have passed. For example, with 12000 total bytes and 8000 at the previous log, it
            // reports 4000 bytes over the elapsed seconds.
            if (!_lastByteCountLog.IsRunning || _lastByteCountLog.Elapsed.TotalSeconds > 5)
            {
                var byteChange =
                    TotalBytesReceived
                    - _lastByteCount;
                Log(LogLevel.AdvancedDebug, "Received {0} bytes in last {1:N1} sec", byteChange,
                    _lastByteCountLog.Elapsed.TotalSeconds);
                _lastByteCount = TotalBytesReceived;
                _lastByteCountLog.Restart();
            }
        }

        /// <summary>
        /// This method will notify subscribers of the event.
        /// </summary>
        private void RaiseConnectionStateChanged(NtripConnectionState newState, NtripConnectionState oldState)
        {
            ConnectionStateChanged?.Invoke(this, new NtripConnectionStateChangedEventArgs(newState, oldState));
        }

        /// <summary>
        /// This method will notify subscribers of the event.
        /// </summary>
        private void RaiseDisconnected(bool unexpected)
        {
            // Unexpected drops end in Disconnected with a warning and expected ones in Inactive,
            // with State set before Disconnected subscribers are called.
            if (unexpected)
            {
                Log(LogLevel.Warn, "Unexpected NTRIP disconnect");
                State = NtripState.Disconnected;
            }
            else
            {
                State = NtripState.Inactive;
            }

            Disconnected?.Invoke(this, new NtripStreamDisconnectedEventArgs(unexpected));
        }
    }
}
