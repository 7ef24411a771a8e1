/*
 * Turns the byte stream from a GNSS data provider into NMEA sentences, positions, satellite
 * information and fix-status events. The provider's DataReceived event queues each chunk into a
 * blocking collection. A background thread created by InternalEnable drains that queue and splits
 * the bytes into sentences at '$' or newline in a shared character buffer. Each sentence with a
 * valid checksum gets a GPS timestamp in ProcessRawNmeaString and is dispatched by type to a
 * Process*Data handler. The handlers collect sentences in CurrentNmeaStringSet and flush it
 * through ProcessPosition when a newer UTC time or a repeated GGA, GLL or RMC arrives. Enable must
 * run before data can be queued, because the queue and thread are created there; Enable and
 * Disable checks are serialized by EnableLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SELVEREN.Common.Logging;
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using GARRINIX.Properties;
using GARRINIX.Units;

namespace GARRINIX.Devices
{
    /// <summary>
    /// The buffer, start-data and current-set fields below are used only by the parsing thread. The
    /// public members can be called from any thread, and the events are raised on whichever thread
    /// triggers them: the provider's thread, the parsing thread, or the caller of Enable or
    /// Disable.
    /// </summary>
    public class NmeaGnssDevice : INmeaProcessor, INmeaGnssDevice
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Capacity of _buffer. When a sentence reaches 2048 characters without a terminator, the
        /// buffer is reported through NmeaParseFailed and emptied.
        /// </summary>
        protected const int MaxBufferSize = 2048;
        public const int MaxBadReceiveTimeCount = 5;
        /// <summary>
        /// Cap for the GSV, GSA and unknown-sentence lists in CurrentNmeaStringSet. When a list
        /// already holds more than 64 entries, the whole set is cleared before the next sentence is
        /// added.
        /// </summary>
        private const int MaxNmeaSentenceBufferSize = 64;
        private GnssPositionStatus _status;
        /// <summary>
        /// Count of characters held in _buffer for the sentence being assembled. It survives
        /// between ProcessRawString calls, so a sentence split across two received chunks is joined
        /// before it is parsed.
        /// </summary>
        private int _bufferIndex;
        /// <summary>
        /// Queue between the provider's event thread and the parsing thread. It is null until the
        /// first InternalEnable and is marked complete by InternalDisable. Adding in either state
        /// throws, and WhenDataIsReceived turns that into an Error event.
        /// </summary>
        private BlockingCollection<GnssDataReceivedEventArgs> _rawStrings;
        /// <summary>
        /// Null means not paused. A non-null, unsignaled event blocks the parsing thread in
        /// WaitIfPaused before each byte.
        /// </summary>
        private ManualResetEvent _pauseEvent;
        /// <summary>
        /// Non-null from InternalEnable until InternalDisable has joined it; IsEnabled reads this
        /// field.
        /// </summary>
        private Thread _parsingThread;
        private CancellationTokenSource _cancellationTokenSource;
        private readonly char[] _buffer = new char[MaxBufferSize];
        /// <summary>
        /// Serializes the Status checks in Enable, Disable, EnableAsync and DisableAsync. The async
        /// variants start InternalEnable or InternalDisable on a task after the lock is released,
        /// so that work itself is not covered by the lock.
        /// </summary>
        protected readonly object EnableLock = new object();

        private GnssSatelliteInfo _satelliteInfo;

        /// <summary>
        /// Delegates the logger to the other constructor, then attaches to the provider; a null
        /// provider is rejected before any subscription.
        /// </summary>
        public NmeaGnssDevice(
            IGnssDataProvider dataProvider,
            ILogger logger)
            : this(logger)
        {
            if (dataProvider == null)
            {
                throw new ArgumentNullException(nameof(dataProvider));
            }

            // Subscribes to the provider's data, error and pulse events. It also raises
            // DataProviderChanged, though no handler can be attached yet inside the constructor.
            UpdateDataProvider(dataProvider);
        }

        /// <summary>
        /// Sentences gathered for the current epoch, meaning one receiver UTC time. The
        /// Process*Data handlers add to it, flush it and clear it.
        /// </summary>
        protected NmeaStringSet CurrentNmeaStringSet { get; } = new NmeaStringSet();

        /// <summary>
        /// Accumulator across flushed epochs. ProcessStringSet merges each flushed set into it with
        /// Combine and builds the position from the merged set, not from the one passed in.
        /// </summary>
        private readonly NmeaStringSet _lastStringSet = new NmeaStringSet();
        
        /// <summary>
        /// Last GPS time parsed from a sentence. It is used to estimate the update rate from the
        /// gap between timestamps, and as the GPS time for sentences that carry none.
        /// </summary>
        private DateTime? _lastTimeStamp;

        private IGnssDataProvider _dataProvider;

        /// <summary>
        ///     Initializes a new instance of the <see cref="NmeaGnssDevice" /> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public NmeaGnssDevice(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Set before the chunk is queued, so LastReceiveTime reflects arrival even when queuing
        /// fails.
        /// </summary>
        private GnssDataReceivedEventArgs _lastReceivedData;

        /// <summary>
        /// Stays TimeSpan.Zero until the first chunk arrives.
        /// </summary>
        public TimeSpan LastReceiveTime => _lastReceivedData?.ReceiveTimeElapsed ?? TimeSpan.Zero;

        /// <summary>
        /// Written by ProcessRawNmeaString from gaps between sentence timestamps, and by
        /// ProcessStringSet from gaps between receive times while no timestamp-based estimate
        /// exists.
        /// </summary>
        public ReceiverUpdateRates EstimatedUpdateRate { get; protected set; }

        /// <summary>
        ///     Gets/Sets the Data Provider
        /// </summary>
        protected internal IGnssDataProvider DataProvider
        {
            get => _dataProvider;
            set
            {
                // The setter only swaps the reference and raises DataProviderChanged on every
                // assignment, even for the same instance. Event subscriptions are moved only by
                // UpdateDataProvider.
                _dataProvider = value;
                RaiseDataProviderChanged();
            }
        }

        /// <summary>
        /// Assigning through this interface goes through the plain setter, so the new provider is
        /// not subscribed to and the old one stays subscribed.
        /// </summary>
        IGnssDataProvider INmeaProcessor.DataProvider { get => DataProvider; set => DataProvider = value; }

        IGnssDataProvider INmeaGnssDevice.DataProvider => DataProvider;

        private void RaiseDataProviderChanged()
        {
            // Raised synchronously on the thread that assigned DataProvider.
            DataProviderChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        ///     Gets the fix quality.
        /// </summary>
        /// <value>
        ///     The fix quality.
        /// </value>
        public FixQuality FixQuality { get; protected set; }

        /// <summary>
        ///     Gets the type of the fix.
        /// </summary>
        /// <value>
        ///     The type of the fix.
        /// </value>
        public FixType FixType { get; protected set; }

        /// <summary>
        ///     Gets the position.
        /// </summary>
        /// <value>
        ///     The position.
        /// </value>
        public GnssPosition Position { get; protected set; }

        /// <summary>
        ///     Gets the satellite info.
        /// </summary>
        /// <value>
        ///     The satellite info.
        /// </value>
        public GnssSatelliteInfo SatelliteInfo
        {
            get => _satelliteInfo;
            protected set
            {
                // Unlike Status, there is no equality check: every assignment, including a repeat
                // of the same object, raises GnssSatelliteInfoReceived.
                _satelliteInfo = value;
                RaiseGnssSatelliteInfoReceived(new GnssSatelliteInfoReceivedEventArgs(value));
            }
        }

        protected virtual void RaiseGnssSatelliteInfoReceived(GnssSatelliteInfoReceivedEventArgs args)
        {
            // The delegate is copied to a local so a handler removed on another thread between the
            // null check and the call cannot cause a null invocation.
            var handler = GnssSatelliteInfoReceived;
            handler?.Invoke(this, args);
        }

        /// <summary>
        ///     Raises the <see cref="E:GnssFixQualityChanged" /> event.
        /// </summary>
        /// <param name="args">The <see cref="GnssFixQualityChangedEventArgs" /> instance containing the event data.</param>
        protected virtual void RaiseGnssFixQualityChanged(GnssFixQualityChangedEventArgs args)
        {
            // Same local-copy pattern; ProcessStringSet raises this only when the fix type or GGA
            // fix quality changed.
            var handler = GnssFixQualityChanged;
            handler?.Invoke(this, args);
        }

        /// <summary>
        ///     Raises the <see cref="E:GnssPositionReceived" /> event.
        /// </summary>
        /// <param name="args">The <see cref="GnssPositionReceivedEventArgs" /> instance containing the event data.</param>
        protected virtual void RaiseGnssPositionReceived(GnssPositionReceivedEventArgs args)
        {
            // Raised from ProcessPosition on the parsing thread, and the argument may carry a null
            // position.
            var handler = GnssPositionReceived;
            handler?.Invoke(this, args);
        }

        /// <summary>
        ///     Gets the status.
        /// </summary>
        /// <value>
        ///     The status.
        /// </value>
        public GnssPositionStatus Status
        {
            get => _status;
            protected set
            {
                // Repeated assignments of the same value raise nothing, so
                // GnssPositionStatusChanged fires only on real transitions, such as NoData to
                // Disabled.
                if (_status == value)
                {
                    return;
                }

                _status = value;
                RaiseGnssPositionStatusChanged(new GnssPositionStatusChangedEventArgs(value));
            }
        }

        protected virtual void RaiseGnssPositionStatusChanged(GnssPositionStatusChangedEventArgs args)
        {
            // Raised on whichever thread set Status: the Enable or Disable caller, the task
            // started by the async variants, or the parsing thread when unreadable text arrives.
            var handler = GnssPositionStatusChanged;
            handler?.Invoke(this, args);
        }

        /// <summary>
        ///     Gets a value indicating whether this instance is enabled.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsEnabled => _parsingThread != null;

        /// <summary>
        ///     Updates the data provider.
        /// </summary>
        /// <param name="dataProvider">The data provider.</param>
        protected internal void UpdateDataProvider(IGnssDataProvider dataProvider)
        {
            // Detaches this device from the previous provider first, so the old provider no longer
            // feeds the queue after the swap.
            if (DataProvider != null)
            {
                UnsubscribeDataProvider();
            }

            DataProvider = dataProvider;
            // dataProvider must be non-null, since the three subscriptions dereference it right
            // after the assignment.
            DataProvider.DataReceived += WhenDataIsReceived;
            DataProvider.Error += WhenErrorIsReceived;
            DataProvider.PulseReceived += WhenPulseReceieved;
        }

        /// <summary>
        /// Empty hook. It is subscribed to the provider's pulse event so that subclasses can
        /// override it.
        /// </summary>
        protected virtual void WhenPulseReceieved(object sender, EventArgs e)
        {

        }

        /// <summary>
        ///     Called when data is received from the data provider
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="GnssDataReceivedEventArgs" /> instance containing the event data.</param>
        protected virtual void WhenDataIsReceived(object sender, GnssDataReceivedEventArgs e)
        {
            _lastReceivedData = e;
            try
            {
                // The collection is unbounded, so TryAdd returns at once without blocking the
                // provider's thread.
                _rawStrings.TryAdd(e);
            }
            catch (InvalidOperationException ioex)
            {
                // Reached when the queue has been completed by InternalDisable and the provider
                // still raises data; reported as a non-fatal error.
                _logger.Debug("Failed to add received gps data to the raw strings collection.");
                _logger.Debug(ioex);
                RaiseError(new GnssDeviceErrorEventArgs(ioex, false));
            }
            catch (NullReferenceException nre)
            {
                // Reached when data arrives before the first Enable has created the queue.
                _logger.Debug("Failed to add received gps data to the raw strings collection.");
                _logger.Debug(nre);
                RaiseError(new GnssDeviceErrorEventArgs(nre, false));
            }
        }

        /// <summary>
        ///     Called when an error is encountered from the data provider
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="GnssDeviceErrorEventArgs" /> instance containing the event data.</param>
        private void WhenErrorIsReceived(object sender, GnssDeviceErrorEventArgs e)
        {
            // Provider errors are forwarded unchanged, so subscribers see them on this device's
            // Error event.
            RaiseError(e);
        }

        /// <summary>
        ///     Unsubscribes from the data provider events
        /// </summary>
        private void UnsubscribeDataProvider()
        {
            if (DataProvider != null)
            {
                DataProvider.DataReceived -= WhenDataIsReceived;
                DataProvider.Error -= WhenErrorIsReceived;
                DataProvider.PulseReceived -= WhenPulseReceieved;
            }
        }

        /// <summary>
        ///     Occurs when the device's data provider instance changes.
        /// </summary>
        public event EventHandler<EventArgs> DataProviderChanged;

        /// <summary>
        ///     Occurs when an error occurs while communicating with the device
        /// </summary>
        public event EventHandler<GnssDeviceErrorEventArgs> Error;

        /// <summary>
        ///     Occurs when the Fix Quality changes
        /// </summary>
        public event EventHandler<GnssFixQualityChangedEventArgs> GnssFixQualityChanged;

        /// <summary>
        ///     Occurs when a position is received
        /// </summary>
        public event EventHandler<GnssPositionReceivedEventArgs> GnssPositionReceived;

        /// <summary>
        ///     Occurs when the Postion Status (Enabled, Disabled, Initializing, etc) changes
        /// </summary>
        public event EventHandler<GnssPositionStatusChangedEventArgs> GnssPositionStatusChanged;

        /// <summary>
        ///     Occurs when new Satellite Info is received
        /// </summary>
        public event EventHandler<GnssSatelliteInfoReceivedEventArgs> GnssSatelliteInfoReceived;

        /// <summary>
        ///     Occurs when a GGA string is received
        /// </summary>
        public event EventHandler<NmeaGgaStringEventArgs> GgaReceived;
        
        /// <summary>
        ///     Occurs when a NMEA string with an invalid checksum is received.
        /// </summary>
        public event EventHandler<NmeaEventArgs> NmeaChecksumFailed;

        /// <summary>
        /// Still raised by ProcessPosition for every flushed string set, before the position is
        /// built.
        /// </summary>
        [Obsolete]
        public event EventHandler<NmeaEventArgs> NmeaStringSetReceived;

        /// <summary>
        ///     Occurs when a NMEA string is received that cannot be parsed.
        /// </summary>
        public event EventHandler<NmeaEventArgs> NmeaParseFailed;

        /// <summary>
        ///     Occurs when a NMEA string is received
        /// </summary>
        public event EventHandler<NmeaEventArgs> NmeaReceived;

        /// <summary>
        ///     Stops acquiring position
        /// </summary>
        public void Disable()
        {
            lock (EnableLock)
            {
                // The check and InternalDisable both run under EnableLock, so two concurrent
                // Disable calls cannot both stop the thread.
                if (Status != GnssPositionStatus.Disabled)
                {
                    InternalDisable();
                }
            }
        }

        /// <summary>
        ///     Asynchronously disables the GPS device and frees up any resources being used
        /// </summary>
        /// <returns>A <see cref="Task" /> pertaining to the task being performed</returns>
        public Task DisableAsync()
        {
            lock (EnableLock)
            {
                if (Status != GnssPositionStatus.Disabled)
                {
                    // Only the Status check happens under the lock; InternalDisable runs on a
                    // thread-pool task after the lock is released.
                    return Task.Factory.StartNew(InternalDisable);
                }
            }

            // When the device is already disabled, returns a no-op task so callers can always
            // await the result.
            return Task.Factory.StartNew(delegate { });
        }

        /// <summary>
        ///     Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Disposal is InternalDisable followed by unsubscribing, so the thread stops before
            // the provider is detached.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Runs even when Status is already Disabled; every step below tolerates null
                // fields.
                InternalDisable();
                UnsubscribeDataProvider();
            }
        }

        /// <summary>
        ///     Internally disables the device
        /// </summary>
        protected virtual void InternalDisable()
        {
            // Releases a paused parsing thread first. A thread blocked in WaitIfPaused never sees
            // the cancellation, so the Join below would otherwise wait forever.
            UnPause();

            DataProvider?.Disable();
            // Completing the queue makes later TryAdd calls throw. Cancel then ends the consuming
            // loop even if chunks are still queued, and those chunks are dropped.
            _rawStrings?.CompleteAdding();
            _cancellationTokenSource?.Cancel();

            // Blocks the calling thread until the parsing thread exits. This must not be called
            // from a handler running on the parsing thread, because Join would then wait on its
            // own thread.
            _parsingThread?.Join();

            // The token source is disposed only after Join, when the parsing thread can no longer
            // observe its token.
            _cancellationTokenSource?.Dispose();

            _parsingThread = null;
            _cancellationTokenSource = null;

            // Raises GnssPositionStatusChanged if the status was anything other than Disabled.
            Status = GnssPositionStatus.Disabled;
        }

        /// <summary>
        ///     Asynchronously enables the device
        /// </summary>
        /// <returns>A <see cref="Task" /> pertaining to the task being performed</returns>
        public Task EnableAsync()
        {
            lock (EnableLock)
            {
                if (Status == GnssPositionStatus.Disabled)
                {
                    // Initializing is set under the lock before the task starts, so a second call
                    // sees a status other than Disabled and does not start another parsing thread.
                    Status = GnssPositionStatus.Initializing;
                    return Task.Factory.StartNew(InternalEnable);
                }
            }

            // Already enabled or still initializing: returns a no-op task.
            return Task.Factory.StartNew(delegate { });
        }

        /// <summary>
        ///     Starts acquiring position
        /// </summary>
        public void Enable()
        {
            lock (EnableLock)
            {
                if (Status == GnssPositionStatus.Disabled)
                {
                    Status = GnssPositionStatus.Initializing;
                    InternalEnable();
                    return;
                }

                // Status is not Disabled but the queue or thread is missing. This happens, for
                // example, while an EnableAsync task has set Initializing but InternalEnable has
                // not yet run. It is reported as an error with its flag set to true.
                if (_rawStrings == null || _parsingThread == null)
                {
                    RaiseError(
                        new GnssDeviceErrorEventArgs(
                            new InvalidOperationException(Resources.FailedToEnableNmea),
                            true));

                    return;
                }

                // Only reached when both objects exist, so IsEnabled is true here and this call
                // just logs.
                if (IsEnabled)
                {
                    _logger.Debug("NMEA device already was enabled previously");
                }
            }
        }

        /// <summary>
        ///     Internally enables the device
        /// </summary>
        protected virtual void InternalEnable()
        {
            // NoData until a sentence fails to parse or the status is changed elsewhere; valid
            // sentences do not change it in this class.
            Status = GnssPositionStatus.NoData;
            // A fresh queue is needed on every enable, because InternalDisable marked the previous
            // one complete.
            _rawStrings = new BlockingCollection<GnssDataReceivedEventArgs>();
            _cancellationTokenSource = new CancellationTokenSource();
            // A background thread does not keep the process alive if Disable is never called.
            _parsingThread = new Thread(ProcessRawStrings) {IsBackground = true, Name = "NMEA Parse Thread"};
            _parsingThread.Start();

            if (DataProvider == null)
            {
                _logger.Debug("Attempt to enable device which does not have a data provider.");
            }

            // The queue and thread already exist, so data the provider raises as soon as it is
            // enabled has somewhere to go.
            if (DataProvider != null && !DataProvider.IsEnabled)
            {
                DataProvider.Enable();
            }
        }

        /// <summary>
        /// Thread body. It drains the queue until cancellation or until the queue is completed and
        /// empty.
        /// </summary>
        protected void ProcessRawStrings()
        {
            try
            {
                _logger.Debug("Starting thread to process raw NMEA strings.");
                // Blocks while the queue is empty; cancelling the token throws
                // OperationCanceledException out of the loop.
                foreach (var data in _rawStrings.GetConsumingEnumerable(_cancellationTokenSource.Token))
                {
                    try
                    {
                        // Exceptions from one chunk are reported as non-fatal errors, and the loop
                        // goes on with the next chunk.
                        ProcessRawString(data);
                    }
                    catch (Exception ex)
                    {
                        RaiseError(new GnssDeviceErrorEventArgs(ex, false));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal shutdown path triggered by InternalDisable.
                _logger.Debug("NMEA string parsing cancelled.");
            }
            catch (ObjectDisposedException odex)
            {
                _logger.Debug("An error occurred while parsing NMEA strings.");
                _logger.Debug(odex);
                // A disposed queue or token ends the thread, and the error is reported with its
                // flag set to true.
                RaiseError(new GnssDeviceErrorEventArgs(odex, true));
            }
        }

        /// <summary>
        /// Arguments of the chunk in which the current sentence's '$' arrived. A sentence spanning
        /// two chunks is therefore stamped with the receive time of its start; this is cleared
        /// after a checksum or parse failure.
        /// </summary>
        private GnssDataReceivedEventArgs _startData;

        private void ProcessRawString(GnssDataReceivedEventArgs e)
        {
            IEnumerable<byte> data;
            if (e.Data != null)
            {
                // Raw bytes are preferred over the decoded string when both are present.
                data = e.Data;
            }
            else if (e.DecodedString != null)
            {
                var bytes = new byte[e.DecodedString.Length];
                for (var i = 0; i < e.DecodedString.Length; i++)
                {
                    // Each char is narrowed to its low 8 bits, so the decoded text is handled like
                    // the raw byte path.
                    bytes[i] = (byte)e.DecodedString[i];
                }

                data = bytes;
            }
            else
            {
                _logger.Debug("NO DATA found in GNSS data received args");
                return;
            }

            foreach (var character in data)
            {
                // Pausing takes effect between bytes, even in the middle of a chunk.
                WaitIfPaused();

                if (character == '$')
                {
                    _startData = e;
                }

                // Terminators are a newline, or a '$' while characters are already buffered,
                // meaning a new sentence started without a newline. For example, "$GPGGA,...*47\r"
                // followed by '\n' is emitted, and Trim removes the '\r'. A '$' with an empty
                // buffer falls through to the else branch and becomes the first character.
                if (character == '\n' || (character == '$' && _bufferIndex > 0))
                {
                    var wasDollarSign = character == '$';
                    var nmeaString = new string(_buffer, 0, _bufferIndex);

                    var trim = nmeaString.Trim();

                    if (NmeaString.IsNmeaString(trim))
                    {
                        // Sentences that look like NMEA but fail the checksum are reported and
                        // never dispatched.
                        if (!NmeaString.HasValidChecksum(trim))
                        {
                            _startData = null;
                            RaiseNmeaChecksumFailed(new NmeaEventArgs(trim));
                        }
                        else
                        {
                            // Uses the receive time of the chunk that held the '$', or the current
                            // chunk's time if that was cleared.
                            ProcessRawNmeaString(trim, _startData?.ReceiveTime ?? e.ReceiveTime);
                        }
                    }
                    else
                    {
                        // Text that is not NMEA at all drops the status to NoData and reports the
                        // buffered bytes.
                        Status = GnssPositionStatus.NoData;
                        _startData = null;
                        RaiseNmeaParseFailed(new NmeaEventArgs(trim, GetRawDataFromBuffer(), null, null));
                    }

                    _bufferIndex = 0;
                    // A '$' that ended the previous sentence is kept as the first character of the
                    // next one.
                    if (wasDollarSign)
                    {
                        _buffer[_bufferIndex] = (char)character;
                        _bufferIndex++;
                    }
                }
                else
                {
                    _buffer[_bufferIndex] = (char)character;
                    _bufferIndex++;


                    // A byte above 127 is kept in the buffer, but the sentence loses its start
                    // data. Once more than 10 characters are buffered, for example an 11th byte of
                    // 0xFF, the buffer is reported and discarded. With 10 or fewer characters it
                    // stays until a terminator or a later high byte.
                    if (character > 127) //some number that cannot be ascii (or non UNICODE) character 
                    {
                        _startData = null;
                        if (_bufferIndex > 10)
                        {
                            RaiseNmeaParseFailed(new NmeaEventArgs(string.Empty, GetRawDataFromBuffer(), null, null));
                            _bufferIndex = 0;
                        }
                    }

                    // Example: 2048 characters with no '$' or newline fill the buffer. They are
                    // reported together with a resource message and the index returns to 0, so the
                    // array bounds are never exceeded.
                    if (_bufferIndex == MaxBufferSize)
                    {
                        _logger.Debug("Resetting NMEA string buffer");
                        RaiseNmeaParseFailed(new NmeaEventArgs(DateTime.UtcNow, new List<string> {new string(_buffer, 0, _bufferIndex), Resources.NmeaParseFailMessage}, null, null));
                        _bufferIndex = 0;
                    }
                }
            }
        }

        private byte[] GetRawDataFromBuffer()
        {
            // Copies only the first _bufferIndex characters, narrowed back to bytes, so stale data
            // past the index is excluded.
            var rawData = new List<byte>();
            for (var i = 0; i < _bufferIndex; i++)
            {
                rawData.Add((byte)_buffer[i]);
            }

            return rawData.ToArray();
        }

        public void ProcessRawNmeaData(GnssDataReceivedEventArgs e)
        {
            // Injected data takes the same queued path as provider data, so it is only processed
            // while the device is enabled.
            WhenDataIsReceived(this, e);
        }

        protected internal virtual void ProcessRawNmeaString(string nmeaString, DateTime? receiveTime = null)
        {
            var localReceiveTime = receiveTime ?? DateTime.UtcNow;
            // The message key, such as "GGA", selects the handler in ProcessNmeaString.
            var message = NmeaString.GetMessage(nmeaString);

            DateTime timestamp;
            DateTime? gpsTime;

            if (NmeaString.TryGetTimeStamp(message, nmeaString, out timestamp))
            {
                if (_lastTimeStamp != null)
                {
                    // Example: sentence times of 12:00:00.000 and 12:00:00.200 give 200 ms, which
                    // is passed to FromMilliseconds. Sentences from one epoch share a time, so
                    // their difference of 0 leaves the estimate unchanged.
                    var diff = timestamp - _lastTimeStamp.Value;

                    if (diff.TotalMilliseconds > 0)
                    {
                        EstimatedUpdateRate = ReceiverUpdateRateExtensions.FromMilliseconds(diff.TotalMilliseconds);
                    }
                }

                _lastTimeStamp = timestamp;
                gpsTime = timestamp;
            }
            else
            {
                // Sentences without their own time inherit the last parsed GPS time, which is null
                // before any timestamp has been seen.
                gpsTime = _lastTimeStamp;
            }

            // NmeaReceived fires for every sentence with a valid checksum, even when the typed
            // parse below fails.
            RaiseNmeaReceived(new NmeaEventArgs(nmeaString, gpsTime, localReceiveTime, null));
            ProcessNmeaString(message, nmeaString, localReceiveTime, gpsTime);
        }

        protected internal virtual void ProcessNmeaString(string message, string rawString, DateTime localReceiveTime, DateTime? gpsTime)
        {
            // Keeps the earliest receive time of the sentences in the set.
            if (!CurrentNmeaStringSet.ReceiveTime.HasValue || CurrentNmeaStringSet.ReceiveTime > localReceiveTime)
            {
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
            }

            // Each known type is parsed into its typed form and handed to its handler; a failed
            // parse raises NmeaParseFailed with the raw sentence. Any other type is parsed as a
            // generic sentence.
            switch (message)
            {
                    case "GGA":
                    if (NmeaString.TryParseString(rawString, out NmeaStringGga gga))
                    {
                        ProcessGgaData(gga, localReceiveTime);
                        break;
                    }

                    RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    break;
                case "GSA":
                    if (NmeaString.TryParseString(rawString, out NmeaStringGsa gsa))
                    {
                        ProcessGsaData(gsa, localReceiveTime);
                        break;
                    }

                    RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    break;
                case "GSV":
                    if (NmeaString.TryParseString(rawString, out NmeaStringGsv gsv))
                    {
                        ProcessGsvData(gsv, localReceiveTime);
                        break;
                    }

                    RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    break;
                case "GLL":
                    if (NmeaString.TryParseString(rawString, out NmeaStringGll gll))
                    {
                        ProcessGllData(gll, localReceiveTime);
                        break;
                    }

                    RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    break;
                case "RMC":
                    if (NmeaString.TryParseString(rawString, out NmeaStringRmc rmc))
                    {
                        ProcessRmcData(rmc, localReceiveTime);
                        break;
                    }

                    RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    break;
                case "VTG":
                    if (NmeaString.TryParseString(rawString, out NmeaStringVtg vtg))
                    {
                        ProcessVtgData(vtg, localReceiveTime);
                        break;
                    }

                    RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    break;
                case "GBS":
                    if (NmeaString.TryParseString(rawString, out NmeaStringGbs gbs))
                    {
                        ProcessGbsData(gbs, localReceiveTime);
                        break;
                    }

                    RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    break;
                case "GST":
                    if (NmeaString.TryParseString(rawString, out NmeaStringGst gst))
                    {
                        ProcessGstData(gst, localReceiveTime);
                        break;
                    }

                    RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    break;
                case "RRE":
                    if (NmeaString.TryParseString(rawString, out NmeaStringRre rre))
                    {
                        ProcessRreData(rre, localReceiveTime);
                        break;
                    }

                    RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    break;
                default:
                    if (NmeaString.TryParseString(rawString, out NmeaString generic))
                    {
                        ProcessUnknownNmeaData(generic, localReceiveTime);
                        break;
                    }

                    RaiseNmeaParseFailed(new NmeaEventArgs(rawString));
                    break;
            }
        }

        protected virtual void ProcessRreData(NmeaStringRre rre, DateTime localReceiveTime)
        {
            // RRE is only stored and never starts a new epoch.
            CurrentNmeaStringSet.Add(rre, localReceiveTime);
        }

        protected virtual void ProcessUnknownNmeaData(NmeaString generic, DateTime localReceiveTime)
        {
            // Unknown sentences are capped like GSV and GSA: more than 64 clears the whole set.
            if (CurrentNmeaStringSet.Other.Count > MaxNmeaSentenceBufferSize)
            {
                CurrentNmeaStringSet.Clear();
            }

            CurrentNmeaStringSet.AddOther(generic, localReceiveTime);
        }

        protected virtual void ProcessGbsData(
            NmeaStringGbs gbs,
            DateTime localReceiveTime)
        {
            // A GBS with a later UTC time than the set means a new epoch. The collected set is
            // turned into a position first, and the set then restarts with this sentence's times.
            if (gbs.UtcTime != null && gbs.UtcTime > CurrentNmeaStringSet.TimeStamp)
            {
                ProcessPosition(CurrentNmeaStringSet);
                CurrentNmeaStringSet.Clear();
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
                CurrentNmeaStringSet.TimeStamp = gbs.UtcTime.Value;
            }

            CurrentNmeaStringSet.Add(gbs, localReceiveTime);
        }

        protected virtual void ProcessGstData(NmeaStringGst gst, DateTime localReceiveTime)
        {
            if (gst.UtcTime != null && gst.UtcTime > CurrentNmeaStringSet.TimeStamp)
            {
                //we have new data; 
                ProcessPosition(CurrentNmeaStringSet);
                // Same epoch flush as GBS. Sentences without a UTC time are simply added to the
                // current set.
                CurrentNmeaStringSet.Clear();
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
                CurrentNmeaStringSet.TimeStamp = gst.UtcTime.Value;
            }

            CurrentNmeaStringSet.Add(gst, localReceiveTime);
        }

        protected virtual void ProcessVtgData(NmeaStringVtg vtg, DateTime localReceiveTime)
        {
            // VTG never triggers a flush; it supplies speed and headings to the next position
            // built from this set.
            CurrentNmeaStringSet.Add(vtg, localReceiveTime);
        }

        protected virtual void ProcessRmcData(NmeaStringRmc rmc, DateTime localReceiveTime)
        {
            //so RMC is basically the single sentence equivalent of GLL + VTG + Part of GGA

            if (rmc.UtcTime != null && (rmc.UtcTime > CurrentNmeaStringSet.TimeStamp))
            {
                // A later UTC time flushes the previous epoch.
                ProcessPosition(CurrentNmeaStringSet);
                CurrentNmeaStringSet.Clear();
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
                CurrentNmeaStringSet.TimeStamp = rmc.UtcTime.Value;
            }

            // A second RMC in the same set, with the same, older or missing time, also flushes the
            // set, so one set never holds two RMC sentences.
            if (CurrentNmeaStringSet.Rmc != null)
            {
                ProcessPosition(CurrentNmeaStringSet);
                CurrentNmeaStringSet.Clear();
                if (rmc.UtcTime != null)
                {
                    CurrentNmeaStringSet.TimeStamp = rmc.UtcTime.Value;
                }
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
            }

            CurrentNmeaStringSet.Add(rmc, localReceiveTime);
        }

        protected virtual void ProcessGllData(NmeaStringGll gll, DateTime localReceiveTime)
        {
            if (gll.UtcTime != null && (gll.UtcTime > CurrentNmeaStringSet.TimeStamp))
            {
                // A later UTC time flushes the previous epoch.
                ProcessPosition(CurrentNmeaStringSet);
                CurrentNmeaStringSet.Clear();
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
                CurrentNmeaStringSet.TimeStamp = gll.UtcTime.Value;
            }

            // A second GLL in one set forces a flush, as with RMC and GGA.
            if (CurrentNmeaStringSet.Gll != null)
            {
                ProcessPosition(CurrentNmeaStringSet);
                CurrentNmeaStringSet.Clear();
                if (gll.UtcTime != null)
                {
                    CurrentNmeaStringSet.TimeStamp = gll.UtcTime.Value;
                }
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
            }

            CurrentNmeaStringSet.Add(gll, localReceiveTime);
        }

        protected virtual void ProcessGsvData(NmeaStringGsv gsv, DateTime localReceiveTime)
        {
            if (CurrentNmeaStringSet.Gsv.Count > MaxNmeaSentenceBufferSize)
            {
                // More than 64 GSV sentences clears the whole set, not only the GSV list.
                CurrentNmeaStringSet.Clear();
            }

            if (CurrentNmeaStringSet.Gsa.Count > 0 && CurrentNmeaStringSet.Gsv.Count > 0)
            {
                // Message 1 starts a new GSV cycle while GSA and GSV are already held. If no GGA
                // or RMC is in the set, satellite info is published here, and only the GSA and GSV
                // lists are cleared. Otherwise ProcessStringSet publishes it when the set flushes.
                if (gsv.MessageNumber == 1)
                {
                    var hasNmeaSentence = CurrentNmeaStringSet.Gga != null
                                          || CurrentNmeaStringSet.Rmc != null;

                    if (!hasNmeaSentence)
                    {
                        SatelliteInfo = new GnssSatelliteInfo(
                            CurrentNmeaStringSet.Gsa,
                            CurrentNmeaStringSet.Gsv);

                        CurrentNmeaStringSet.ClearGsv();
                        CurrentNmeaStringSet.ClearGsa();
                    }
                }
            }

            CurrentNmeaStringSet.AddGsv(gsv, localReceiveTime);
        }

        protected virtual void ProcessGsaData(NmeaStringGsa gsa, DateTime localReceiveTime)
        {
            // Needs at least two GSA and two GSV sentences already collected.
            if (CurrentNmeaStringSet.Gsa.Count > 1 && CurrentNmeaStringSet.Gsv.Count > 1)
            {
                var hasNmeaSentence = CurrentNmeaStringSet.Gga != null
                                      || CurrentNmeaStringSet.Rmc != null;

                // Publishes when there is no GGA or RMC in the set, or when more than three GSA
                // sentences have piled up.
                if (!hasNmeaSentence || CurrentNmeaStringSet.Gsa.Count > 3)
                {
                    // A GSA whose satellites-in-use list matches the first stored GSA in length
                    // and first entry is taken as the start of a repeated cycle. The set is
                    // published and then cleared entirely, so any GGA, RMC and other sentences in
                    // it are dropped without building a position.
                    if (CurrentNmeaStringSet.Gsa[0].SatellitesInUse.Count == gsa.SatellitesInUse.Count
                        && gsa.SatellitesInUse.Count > 0
                        && CurrentNmeaStringSet.Gsa[0].SatellitesInUse[0] == gsa.SatellitesInUse[0])
                    {
                        SatelliteInfo = new GnssSatelliteInfo(
                            CurrentNmeaStringSet.Gsa,
                            CurrentNmeaStringSet.Gsv);

                        CurrentNmeaStringSet.Clear();
                    }
                }
            }

            if (CurrentNmeaStringSet.Gsa.Count > MaxNmeaSentenceBufferSize)
            {
                CurrentNmeaStringSet.Clear();
            }

            CurrentNmeaStringSet.AddGsa(gsa, localReceiveTime);
        }

        protected virtual void ProcessGgaData(NmeaStringGga gga, DateTime localReceiveTime)
        {
            // Example: the set holds time 11:59:59 and a GGA at 12:00:00 arrives. The old set
            // becomes a position and the new set starts with TimeStamp 12:00:00.
            if (gga.UtcTime != null && gga.UtcTime > CurrentNmeaStringSet.TimeStamp)
            {
                //we have new data; 
                ProcessPosition(CurrentNmeaStringSet);
                CurrentNmeaStringSet.Clear();
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
                CurrentNmeaStringSet.TimeStamp = gga.UtcTime.Value;
            }

            // A second GGA that is not newer, for example another 12:00:00 GGA, still flushes, so
            // one set never holds two GGA sentences.
            if (CurrentNmeaStringSet.Gga != null)
            {
                ProcessPosition(CurrentNmeaStringSet);
                CurrentNmeaStringSet.Clear();
                if (gga.UtcTime != null)
                {
                    CurrentNmeaStringSet.TimeStamp = gga.UtcTime.Value;
                }
                CurrentNmeaStringSet.ReceiveTime = localReceiveTime;
            }

            CurrentNmeaStringSet.Add(gga, localReceiveTime);

            // GgaReceived fires after the sentence has been added, and after any flush it caused.
            RaiseGgaReceived(gga, localReceiveTime);
        }

        protected void RaiseGgaReceived(NmeaStringGga gga, DateTime localReceiveTime)
        {
            var handlers = GgaReceived;
            // Unlike the other raisers this is not virtual, and it builds the argument itself.
            handlers?.Invoke(this, new NmeaGgaStringEventArgs(gga, localReceiveTime));
        }

        protected virtual GnssPosition ProcessPosition(NmeaStringSet stringSet)
        {
            // The obsolete event sees the flushed set before it is merged into _lastStringSet.
            RaiseNmeaStringSetReceived(new NmeaEventArgs(stringSet.TimeStamp, stringSet.AllStrings, null, stringSet.ReceiveTime));
            var result = ProcessStringSet(stringSet);
            // When no position has ever been built and none can be built now, nothing is raised.
            // Once Position is set, a null result replaces it, and GnssPositionReceived is raised
            // with null.
            if (Position == null && result == null)
            {
                return null;
            }

            Position = result;

            RaiseGnssPositionReceived(new GnssPositionReceivedEventArgs(result));

            return result;
        }

        protected virtual GnssPosition ProcessStringSet(NmeaStringSet stringSet)
        {
            GnssPosition result;

            DateTime? utcTime;

            var rate = EstimatedUpdateRate;

            // Fallback estimate from receive times while no timestamp-based rate exists. Example:
            // sets received 1000 ms apart give FromMilliseconds(1000), and a change is logged.
            if (rate == ReceiverUpdateRates.Zero || !_lastTimeStamp.HasValue)
            {
                if (stringSet.ReceiveTime != _lastStringSet.ReceiveTime)
                {
                    if (stringSet.ReceiveTime != null && _lastStringSet.ReceiveTime != null)
                    {

                        var diff = (stringSet.ReceiveTime.Value - _lastStringSet.ReceiveTime.Value).TotalMilliseconds;

                        var estimate = ReceiverUpdateRateExtensions.FromMilliseconds(diff);

                        if (estimate != EstimatedUpdateRate)
                        {
                            _logger.DebugFormatted("Estimated update rate changed from {0} to {1}", EstimatedUpdateRate, estimate);
                            EstimatedUpdateRate = estimate;
                        }
                    }
                }
            }

            // Merges the flushed set into the long-lived accumulator. Everything below reads the
            // merged set, including any TimeStamp written back into it.
            lock (_lastStringSet)
            {
                _lastStringSet.Combine(stringSet);
                stringSet = _lastStringSet;
            }

            // Source priority is GGA, then RMC, then GLL. Only GGA supplies altitude and fix
            // quality; the other two use NaN altitude.
            if (stringSet.Gga != null && stringSet.Gga.UtcTime != null)
            {
                result = new GnssPosition(
                    stringSet.Gga.UtcTime.Value,
                    stringSet.Gga.Latitude,
                    stringSet.Gga.Longitude,
                    stringSet.Gga.NorthSouthIndicator,
                    stringSet.Gga.EastWestIndicator,
                    stringSet.Gga.MslAltitude)
                {
                    GeoidalAltitude = stringSet.Gga.GeoidSeparation,
                    FixQuality = stringSet.Gga.FixQuality,
                    Accuracy = new GnssPositionAccuracy(),
                    ReceiveTime = stringSet.ReceiveTime
                };

                utcTime = stringSet.Gga.UtcTime;
            }
            else if (stringSet.Rmc != null && stringSet.Rmc.UtcTime != null)
            {
                // we don't have GGA but we do have RMC
                result = new GnssPosition(
                    stringSet.Rmc.UtcTime.Value,
                                    stringSet.Rmc.Latitude,
                                    stringSet.Rmc.Longitude,
                                    stringSet.Rmc.NorthSouthIndicator,
                                    stringSet.Rmc.EastWestIndicator,
                                    double.NaN)
                {
                    Accuracy = new GnssPositionAccuracy(),
                    ReceiveTime = stringSet.ReceiveTime
                };

                utcTime = stringSet.Rmc.UtcTime;
            }
            else if (stringSet.Gll != null && stringSet.Gll.UtcTime != null)
            {
                // we don't have GGA but we do have GLL
                result = new GnssPosition(
                    stringSet.Gll.UtcTime.Value,
                                    stringSet.Gll.Latitude,
                                    stringSet.Gll.Longitude,
                                    stringSet.Gll.NorthSouthIndicator,
                                    stringSet.Gll.EastWestIndicator,
                                    double.NaN)
                {
                    Accuracy = new GnssPositionAccuracy(),
                    ReceiveTime = stringSet.ReceiveTime
                };

                utcTime = stringSet.Gll.UtcTime;
            }
            else
            {
                utcTime = null;
                result = null;
            }

            if (utcTime != null)
            {
                // The merged set takes the UTC time of the sentence the position was built from.
                stringSet.TimeStamp = utcTime.Value;
            }

            if (_lastTimeStamp == null)
            {
                // Seeds _lastTimeStamp from the position time only when no sentence timestamp has
                // been seen yet.
                _lastTimeStamp = utcTime;
            }

            var fixTypeChanged = false;
            if (result != null)
            {
                // Starts from the current FixType, so it only changes when a GSA is present.
                var fixType = FixType;
                if (stringSet.Rmc != null)
                {
                    // Speed in knots and the course come from RMC; a missing speed becomes 0.
                    result.Speed = new Speed { Knots = stringSet.Rmc.SpeedOverGround.GetValueOrDefault() };
                    result.TrueHeading = stringSet.Rmc.CourseOverGround;
                }

                if (stringSet.Vtg != null)
                {
                    // When present, VTG overwrites the RMC speed and true heading with its metric
                    // speed and courses, and adds the magnetic heading.
                    result.Speed = new Speed { KilometersPerHour = stringSet.Vtg.MetricSpeed.GetValueOrDefault() };
                    result.TrueHeading = stringSet.Vtg.TrueCourse;
                    result.MagneticHeading = stringSet.Vtg.MagneticCourse;
                }

                FixQuality? qualityUpdate;
                if (stringSet.Gsa.Count > 0)
                {
                    // Only the first GSA supplies the accuracy figures and the fix type.
                    var gsa = stringSet.Gsa[0];
                    result.Accuracy.UpdateFromGsa(gsa);
                    result.FixType = stringSet.Gsa[0].FixType;
                    fixType = result.FixType;
                }

                // GBS, RRE and GST refine the accuracy in that order, each applied after the GSA
                // figures.
                if (stringSet.Gbs != null)
                {
                    result.Accuracy.UpdateFromGbs(stringSet.Gbs);
                }

                if (stringSet.Rre != null)
                {
                    result.Accuracy.UpdateFromRre(stringSet.Rre);
                }

                if (stringSet.Gst != null)
                {
                    result.Accuracy.UpdateFromGst(stringSet.Gst);
                }

                if (stringSet.Gsa.Count > 0 || stringSet.Gsv.Count > 0)
                {
                    // Every position that has GSA or GSV data also republishes satellite info and
                    // records the count of satellites in the fix.
                    var satInfo = new GnssSatelliteInfo(stringSet.Gsa, stringSet.Gsv);
                    result.SatellitesInFix = satInfo.SatellitesInFix.Count;
                    SatelliteInfo = satInfo;
                }

                qualityUpdate = null;
                if (stringSet.Gga != null)
                {
                    // Fix quality comes only from GGA; without it the previous FixQuality is kept.
                    qualityUpdate = stringSet.Gga.FixQuality;
                }

                // Example: FixType is unchanged, but the stored quality differs from the one GGA
                // reports, so the change flag is set. A set without GGA can only flag a change
                // through the fix type.
                fixTypeChanged = fixType != FixType || (qualityUpdate != FixQuality && qualityUpdate != null);

                FixType = fixType;

                if (qualityUpdate != null)
                {
                    FixQuality = qualityUpdate.Value;
                }
            }
            else if (stringSet.Gsa.Count > 0 || stringSet.Gsv.Count > 0)
            {
                // With no usable position sentence, satellite info is still published from the
                // merged GSA and GSV.
                SatelliteInfo = new GnssSatelliteInfo(stringSet.Gsa, stringSet.Gsv);
            }

            if (fixTypeChanged)
            {
                // The event carries the stored values after the updates above.
                RaiseGnssFixQualityChanged(new GnssFixQualityChangedEventArgs(FixQuality, FixType));
            }

            return result;
        }

        protected virtual void RaiseNmeaChecksumFailed(NmeaEventArgs args)
        {
            var handler = NmeaChecksumFailed;
            handler?.Invoke(this, args);
        }

        protected virtual bool RaiseNmeaParseFailed(NmeaEventArgs args)
        {
            var handler = NmeaParseFailed;
            // Returns whether any handler was attached, so callers can tell if the failure went
            // unobserved.
            if (handler != null)
            {
                handler(this, args);
                return true;
            }

            return false;
        }

        protected virtual void RaiseNmeaReceived(NmeaEventArgs args)
        {
            var handler = NmeaReceived;
            handler?.Invoke(this, args);
        }

        /// <summary>
        ///     Raises the <see cref="E:Error" /> event
        /// </summary>
        /// <param name="args">A <see cref="GnssDeviceErrorEventArgs" /> that contains the event data.</param>
        public virtual bool RaiseError(GnssDeviceErrorEventArgs args)
        {
            // Handlers run synchronously on the raising thread, often the parsing thread, and
            // delay parsing until they return.
            var handler = Error;
            if (handler != null)
            {
                handler(this, args);
                return true;
            }

            if (args.Exception != null)
            {
                // With no handler, only the exception message is logged and false is returned.
                _logger.Debug(args.Exception.Message);
            }

            return false;
        }

        protected void WaitIfPaused()
        {
            // No-op when not paused; otherwise blocks until UnPause signals the event.
            _pauseEvent?.WaitOne();
        }

        protected void Pause()
        {
            // Reuses the existing event by resetting it, or creates an unsignaled one, so the
            // parsing thread blocks at its next byte.
            IsPaused = true;
            if (_pauseEvent == null)
            {
                _pauseEvent = new ManualResetEvent(false);
            }
            else
            {
                _pauseEvent.Reset();
            }
        }

        protected void UnPause()
        {
            var pauseEvent = _pauseEvent;
            // The field is cleared before Set, so a later WaitIfPaused finds null and does not
            // wait on the event being disposed.
            _pauseEvent = null;
            pauseEvent?.Set();
            // Disposed right after Set has released any waiting thread.
            pauseEvent?.Dispose();
            IsPaused = false;
        }

        public bool IsPaused { get; private set; }

        protected virtual void RaiseNmeaStringSetReceived(NmeaEventArgs e)
        {
            // Called only from ProcessPosition, once per flushed string set.
            NmeaStringSetReceived?.Invoke(this, e);
        }
    }
}
