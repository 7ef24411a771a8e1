/*
 * Opens an NTRIP connection to one mount point and delivers the caster's bytes as
 * RtcmDataAvailable events from a background task. The constructor connects a socket and, when GGA
 * is required, waits for a valid fix from the device. It then sends a GET request carrying Basic
 * credentials and the GGA sentence as configured, checks the caster's status reply and starts
 * ReadProc. ReadProc calls Receive in a loop until the connection closes, a read fails or the GGA
 * device is disabled, and then raises Disconnected. TryReconnect runs the same setup again on the
 * same object.
 */
using SELVEREN.Common.Core.IO;
using SELVEREN.Common.Logging;
using GARRINIX.Devices;
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using GARRINIX.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace GARRINIX.Ntrip
{
    /// <summary>
    /// Carries one chunk of caster data; ReadProc gives each event its own array, sized to the
    /// bytes read.
    /// </summary>
    public class RtcmDataAvailableEventArgs : EventArgs
    {
        public RtcmDataAvailableEventArgs(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; set; }
    }

    /// <summary>
    /// Raised once each time the read loop ends; Unexpected is derived from _shutdownFlag in
    /// ReadProc's finally block.
    /// </summary>
    public class NtripStreamDisconnectedEventArgs : EventArgs
    {
        public NtripStreamDisconnectedEventArgs(bool unexpected)
        {
            Unexpected = unexpected;
        }

        public bool Unexpected { get; set; }
    }

    public class NtripStream : IDisposable
    {
        #region Constants

        private const int BufferSize = 16 * 1024; // 16 KiB
        /// <summary>
        /// WaitGga uses this value both as the delay per cycle and as the cycle limit: 50 cycles of
        /// 50 ms, about 2.5 s in all.
        /// </summary>
        private const int GgaSleepCycleTime = 50; // ms
        private const int GgaWaitTime = 2500; // ms
        /// <summary>
        /// Receive timeout for the caster's status reply in WaitIcy200.
        /// </summary>
        private const int Icy200WaitTime = 2 * 1000; // 2 seconds

        #endregion
        #region Constructors

        public NtripStream(byte[] hostAddress, int port, string mountpoint, ISocketProvider socketProvider,
                           NTripAuthenticationType authenticationType, NetworkCredential credentials, bool sendGga,
                           INmeaGnssDevice ggaProvider, ILogger logger)
        {
            // Checked before anything is hooked or connected, so this failure leaves no
            // subscription behind.
            if (sendGga && ggaProvider == null)
            {
                throw new ArgumentException("GgaProvider cannot be null when SendGga is set to true.");
            }

            _rtcmQueue = new Queue<byte[]>();

            _socketProvider = socketProvider;
            _logger = logger;

            AuthenticationType = authenticationType;
            Credentials = credentials;
            GgaProvider = ggaProvider;
            HostAddress = hostAddress;
            Mountpoint = mountpoint;
            Port = port;
            SendGga = sendGga;

            // Hooked before connecting, so GGA sentences that arrive during setup can fill
            // _lastGga, which WaitGga polls.
            if (sendGga)
            {
                HookGga();
            }

            try
            {
                InitializeConnection(socketProvider);
            }
            catch
            {
                // On any setup failure the GGA handler is removed and a connected socket is shut
                // down before the exception is rethrown.
                if (GgaProvider != null)
                {
                    GgaProvider.GgaReceived -= OnGgaStringReceived;
                }

                if (_socket != null && _socket.Connected)
                {
                    _socket.Shutdown();
                }

                throw;
            }
        }

        public NtripStream(byte[] hostAddress, int port, string mountpoint, ISocketProvider socketProvider, NTripAuthenticationType authenticationType, NetworkCredential credentials,
                           ILogger logger)
            : this(hostAddress, port, mountpoint, socketProvider, authenticationType, credentials, false, null, logger)
        { }

        public NtripStream(byte[] hostAddress, int port, string mountpoint, ISocketProvider socketProvider, ILogger logger)
            : this(hostAddress, port, mountpoint, socketProvider, NTripAuthenticationType.None, null, false, null, logger)
        { }

        #endregion

        #region Events

        public event EventHandler<NtripStreamDisconnectedEventArgs> Disconnected;
        public event EventHandler<RtcmDataAvailableEventArgs> RtcmDataAvailable;

        #endregion

        #region Properties

        public NTripAuthenticationType AuthenticationType { get; private set; }
        public NetworkCredential Credentials { get; }
        public INmeaGnssDevice GgaProvider { get; }
        public byte[] HostAddress { get; }
        public string Mountpoint { get; }
        public int Port { get; set; }
        public bool SendGga { get; }

        #endregion

        #region Fields

        private readonly ILogger _logger;
        private readonly Queue<byte[]> _rtcmQueue;
        private readonly ISocketProvider _socketProvider;

        /// <summary>
        /// Most recent GGA sentence whose fix is not Invalid; it is kept across reconnects, so
        /// WaitGga returns at once when a fix was seen earlier.
        /// </summary>
        private NmeaStringGga _lastGga;
        private Task _readTask;
        private byte[] _recieveBuffer;
        /// <summary>
        /// Set by Disconnect and Dispose on the caller's thread and read by the read task; true
        /// when the stop was requested locally.
        /// </summary>
        private volatile bool _shutdownFlag;
        /// <summary>
        /// Replaced on every connect; ReadProc keeps its own reference, so it can tell when a
        /// reconnect has swapped the socket.
        /// </summary>
        private IStreamSocket _socket;

        #endregion

        #region Public Methods

        public void Dispose()
        {
            // Needs a socket, so it is only usable after construction succeeded; unlike
            // Disconnect, it leaves the GGA subscription in place.
            _shutdownFlag = true;
            if (_socket.Connected)
            {
                _socket.Shutdown();
            }
        }

        public void Disconnect()
        {
            // Set before the shutdown, so the read loop's finally block treats the end as
            // requested.
            _shutdownFlag = true;

            if (GgaProvider != null)
            {
                GgaProvider.GgaReceived -= OnGgaStringReceived;
            }

            if (_socket.Connected)
            {
                _socket.Shutdown();
            }
        }

        public bool TryReconnect()
        {
            try
            {
                if (_socket.Connected)
                {
                    // Disconnect sets _shutdownFlag; InitializeConnection clears it again before
                    // the new socket is opened.
                    Disconnect();
                }

                if (SendGga)
                {
                    // Unhooking first keeps a single handler attached whether or not Disconnect
                    // ran above.
                    GgaProvider.GgaReceived -= OnGgaStringReceived;
                    HookGga();
                }

                InitializeConnection(_socketProvider);
                return true;
            }
            catch (Exception)
            {
                // Any failure, including an authorization or mount-point error, is reported only
                // as false.
                return false;
            }
        }

        #endregion

        #region Private Methods

        private void HookGga()
        {
            GgaProvider.GgaReceived += OnGgaStringReceived;
        }

        private void InitializeConnection(ISocketProvider socketProvider)
        {
            // Cleared so that a stop requested on the earlier connection does not mark the new
            // connection's end as expected.
            _shutdownFlag = false;

            InitializeSocket(socketProvider);

            if (SendGga)
            {
                // Must run before a request is built, because both GGA request forms read
                // _lastGga.RawString.
                WaitGga();
            }

            switch (AuthenticationType)
            {
                case NTripAuthenticationType.None:
                    InitializeConnection_AuthNone();
                    break;
                case NTripAuthenticationType.Basic:
                    InitializeConnection_AuthBasic();
                    break;
                case NTripAuthenticationType.Digest:
                    InitializeConnection_AuthDigest();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(AuthenticationType));
            }

            // The read task starts only after WaitIcy200 has accepted the reply.
            InitializeReadTask();
        }

        private void InitializeConnection_AuthBasic()
        {
            // Adds Basic credentials and, when SendGga is set, the last valid GGA sentence after
            // the headers.
            var request = SendGga
                              ? NtripUtil.CreateRequestGgaAuth(Mountpoint, Credentials.UserName, Credentials.Password,
                                                               _lastGga.RawString)
                              : NtripUtil.CreateRequestAuth(Mountpoint, Credentials.UserName, Credentials.Password);
            _socket.Send(request);
            WaitIcy200();
        }

        private void InitializeConnection_AuthDigest()
        {
            throw new NotImplementedException("Digest authentication is not supported yet.");
        }

        private void InitializeConnection_AuthNone()
        {
            var request = SendGga
                              ? NtripUtil.CreateRequestGga(Mountpoint, _lastGga.RawString)
                              : NtripUtil.CreateRequest(Mountpoint);
            _socket.Send(request);
            WaitIcy200();
        }

        private void InitializeReadTask()
        {
            // The task is never awaited; its end is reported only through the Disconnected event.
            _readTask = new Task(ReadProc);
            _readTask.Start();
        }

        private void InitializeSocket(ISocketProvider socketProvider)
        {
            // A new receive buffer for each connection, shared by WaitIcy200 and ReadProc.
            _recieveBuffer = new byte[BufferSize];

            _socket = socketProvider.CreateStream();
            _socket.Connect(HostAddress, Port);
        }

        private void OnDisconnected(bool unexpected)
        {
            Disconnected?.Invoke(this, new NtripStreamDisconnectedEventArgs(unexpected));
        }

        private void OnGgaStringReceived(object sender, NmeaGgaStringEventArgs e)
        {
            // Sentences with an Invalid fix are ignored, so _lastGga only ever holds a sentence
            // with a fix.
            if (e.GgaString.FixQuality != FixQuality.Invalid)
            {
                _lastGga = e.GgaString;
            }
        }

        /// <summary>
        /// With no subscriber, chunks are queued. Once a handler is attached, the next chunk first
        /// flushes the queue in arrival order and is then delivered itself. Exceptions from
        /// handlers are swallowed, so a failing subscriber does not end the read loop.
        /// </summary>
        private void OnRtcmDataAvailable(byte[] data)
        {
            if (RtcmDataAvailable != null)
            {
                // First, clear any backed up buffers.
                while (_rtcmQueue.Any())
                {
                    // Each queued chunk goes back through this method; a handler now exists, so it
                    // is delivered at once and not queued again.
                    OnRtcmDataAvailable(_rtcmQueue.Dequeue());
                }

                try
                {
                    RtcmDataAvailable(this, new RtcmDataAvailableEventArgs(data));
                }
                catch (Exception)
                {
                }
            }
            else
            {
                _rtcmQueue.Enqueue(data);
            }
        }

        private void ReadProc()
        {
            _logger.Debug("Starting NTRIP socket read thread");
            // The local copy keeps this loop on its own socket even after TryReconnect replaces
            // _socket.
            var socket = _socket;
            // Each Receive waits at most 4.5 s; with the Socket-backed wrapper a timeout throws
            // SocketException, which ends the loop through the catch below.
            socket.ReceiveTimeout = 4500;

            var sw = new Stopwatch();
            int receivedCount = 0;

            try
            {
                while (socket.Connected)
                {
                    var read = socket.Receive(_recieveBuffer);
                    // Zero bytes means the caster closed the connection.
                    if (read == 0)
                    {
                        break;
                    }

                    receivedCount += read;

                    // Copied because the next Receive overwrites _recieveBuffer while handlers may
                    // still hold the array.
                    var buffer = new byte[read];
                    Array.Copy(_recieveBuffer, buffer, read);
                    OnRtcmDataAvailable(buffer);

                    // The !IsRunning test logs the first chunk at once and starts the 5 s window;
                    // after that, a total is logged on the first chunk that arrives more than 5 s
                    // after the last log.
                    if (sw.Elapsed.TotalSeconds > 5 || !sw.IsRunning)
                    {
                        _logger.DebugFormatted("Received {0} bytes from the ntrip stream over last {1} seconds", receivedCount, sw.Elapsed.TotalSeconds);
                        sw.Restart();
                        receivedCount = 0;
                    }

                    // Disabling the GGA device ends the stream even while data is still arriving.
                    if (GgaProvider != null && !GgaProvider.IsEnabled)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
            }
            finally
            {
                // If the current socket is still connected, Disconnect sets _shutdownFlag and the
                // next line clears it, so Unexpected becomes true. When this branch is skipped,
                // Unexpected is the inverse of whatever Disconnect or Dispose left in the flag.
                if (socket == _socket && socket.Connected)
                {
                    Disconnect();
                    _shutdownFlag = false;
                }

                OnDisconnected(!_shutdownFlag);

                _logger.Debug("Exiting NTRIP read thread");
            }
        }

        private void WaitGga()
        {
            int sleepCycles = 0;

            // Returns at once if a fix is already stored; otherwise it polls up to 50 times at 50
            // ms intervals.
            while (_lastGga == null && sleepCycles < GgaSleepCycleTime)
            {
                Task.Delay(GgaSleepCycleTime).Wait();
                sleepCycles++;
            }

            if (_lastGga == null)
            {
                throw new TimeoutException(Resources.FailedToReceiveGga);
            }
        }

        /// <summary>
        /// Reads only one chunk, so the whole status line must arrive within 2 s. A 401 is checked
        /// first because it is reported as an authorisation failure (UnauthorizedAccessException); a
        /// source table in reply means the mount point was not found (ArgumentException). Callers tell
        /// the two apart by these types.
        /// </summary>
        private void WaitIcy200()
        {
            _socket.ReceiveTimeout = Icy200WaitTime;

            var read = _socket.Receive(_recieveBuffer);
            var reply = Encoding.UTF8.GetString(_recieveBuffer, 0, read);
            _logger.DebugFormatted("NTRIP Icy200 response: {0}", reply);

            if (reply.Contains("401 Unauthorized"))
                throw new UnauthorizedAccessException(Resources.NtripUnauthorized);

            if (reply.StartsWith("ICY 200 OK"))
                return;

            if (reply.StartsWith("SOURCETABLE 200 OK"))
                throw new ArgumentException(Resources.InvalidMountpointError,
                    new InvalidDataException(Resources.InvalidMountPointException + reply));

            throw new IOException(Resources.FailedToInitiateNtripConnection,
                new InvalidDataException("Invalid server reply:\\n" + reply));
        }

        #endregion
    }
}
