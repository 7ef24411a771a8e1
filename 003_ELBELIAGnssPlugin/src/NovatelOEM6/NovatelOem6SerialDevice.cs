using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core;
using SELVEREN.Common;
using JS.Common.IO.Ports;
using GARRINIX.Devices;
using GARRINIX.Devices.Commands;
using Microsoft.Extensions.Logging;
using DorneBex.Mvvm.Notification;

namespace ELBELIA.Gnss.Plugin.NovatelOEM6;

public class NovatelOem6SerialDevice : DeviceModule, IGnssDataProvider, ISerialDataReceiver
{
    private readonly byte[] _byteBuffer;
    private readonly PluginConfiguration _configuration;
    private readonly ILoggerFactory _loggerFactory;
    private readonly Stopwatch _receiveTimeStopwatch;
    private readonly StringBuilder _stringBuilder;
    private int _byteBufferLength;
    private bool _configuring;
    private int _dataLength;
    private bool _diagnosticsConfigured;
    private int _headerLength;
    private DateTime _lastPulse;
    private NovatelReadState _state;

    public NovatelOem6SerialDevice(string portName, int baudrate, PluginConfiguration configuration, ISerialPortProvider serialPortProvider, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _receiveTimeStopwatch = new Stopwatch();
        _stringBuilder = new StringBuilder();
        _byteBuffer = new byte[2 * 1024];

        _configuration = configuration;
        SerialPort = serialPortProvider.GetPort(true);
        SerialPort.PortName = portName;
        SerialPort.BaudRate = baudrate;
        SerialPort.PinChanged += WhenPinChanges;

        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        RegisterProperties();

        // Defaults are applied only when no saved settings could be loaded.
        if (!GenericSettings.LoadSettings(this, _configuration, _loggerFactory.CreateLogger(nameof(GenericSettings))))
        {
            LoadDefaults();
        }
    }

    /// <summary>
    /// Whether or not the plugin should configure the Novatel to send specific machine control data messages. 
    /// Should be <see langword="true"/> unless experienced users are loading custom configurations
    /// </summary>
    public bool AllowConfiguration
    {
        get => GetPropertyValue(() => AllowConfiguration);
        set => SetPropertyValue(() => AllowConfiguration, value);
    }

    public override IDescriptionProvider DescriptionProvider => null;

    public override string DisplayName => "Novatel OEM 6";

    public override string ModuleName => "Novatel";

    /// <summary>
    /// The serial port to use when communicating with the receiver.
    /// </summary>
    public string PortName
    {
        get => SerialPort.PortName;
        set => SerialPort.PortName = value;
    }

    /// <summary>
    /// The speed of communications on the serial port.
    /// </summary>
    public int BaudRate
    {
        get => SerialPort.BaudRate;
        set => SerialPort.BaudRate = value;
    }

    /// <summary>
    /// The serial port connection to the Novatel receiver.
    /// </summary>
    public ISerialPort SerialPort { get; }

    /// <summary>
    /// Whether to report Pulse Per Second (PPS) signals detected on the serial port.
    /// </summary>
    public bool PulseEnabled
    {
        get => GetPropertyValue(() => PulseEnabled);
        set => SetPropertyValue(() => PulseEnabled, value);
    }

    /// <summary>
    /// The method the receiver should use to update the GNSS solution
    /// </summary>
    public ReceiverUpdateRates UpdateRate
    {
        get => GetPropertyValue(() => UpdateRate);
        set => SetPropertyValue(() => UpdateRate, value);
    }

    protected string UpdateFrequency => GetUpdateFrequency(UpdateRate);

    /// <summary>
    /// The frequency step for the radar output (speed pulse).
    /// </summary>
    public RadarFrequency RadarFrequency
    {
        get => GetPropertyValue(() => RadarFrequency);
        set => SetPropertyValue(() => RadarFrequency, value);
    }

    /// <summary>
    /// Internal indicator of what the Novatel is doing with data the port is receiving
    /// </summary>
    internal NovatelReadState State
    {
        get => _state;
        // The stopwatch restarts when a message starts and resets while waiting, so Elapsed gives
        // the time spent receiving the current message.
        private set
        {
            var currentState = _state;
            _state = value;

            if (currentState != _state)
            {
                switch (_state)
                {
                    case NovatelReadState.WaitingForData:
                        _receiveTimeStopwatch.Stop();
                        _receiveTimeStopwatch.Reset();
                        break;
                    case NovatelReadState.ReceivingAsciiData or NovatelReadState.ReceivingBinaryData:
                        _receiveTimeStopwatch.Restart();
                        break;
                }
            }
        }
    }

    public event EventHandler<GnssDataReceivedEventArgs>? DataReceived;

    public event EventHandler? PulseReceived;

    public event EventHandler<GnssDeviceErrorEventArgs>? Error;

    /// <summary>
    /// The port is closed before the parser state is cleared, so no byte can arrive in between and
    /// refill the buffers.
    /// </summary>
    public async Task Disable()
    {
        Logger.LogInformation("Disabling Novatel");

        await SerialPort.Disable();

        State = NovatelReadState.WaitingForData;
        _byteBufferLength = 0;
        _dataLength = 0;
        _headerLength = 0;
        _stringBuilder.Clear();

        IsEnabled = false;
    }

    public event EventHandler<bool>? IsEnabledChanged;

    // The library's data provider interface is blocking; these run the Task forms to completion.
    void IGnssDataProvider.Enable() => Enable(null).GetAwaiter().GetResult();

    void IGnssDataProvider.Disable() => Disable().GetAwaiter().GetResult();

    void IGnssDataProvider.SendCommand(string text) => SendCommand(text).AsTask().GetAwaiter().GetResult();

    void IGnssDataProvider.SendCommand(byte[] data) => SendCommand(data).AsTask().GetAwaiter().GetResult();

    public async Task Enable(CancellationToken? cancellationToken)
    {
        // _configuring is set before the port is enabled, so early replies are logged and position
        // sentences go to reply matching while commands are sent.
        _configuring = true;

        Logger.LogInformation("Enabling Novatel OEM 6");

        // configure serial port
        await SerialPort.Enable(this);

        // configure the novatel
        if (AllowConfiguration)
        {
            // The short delays give the receiver time to settle before and after the configuration
            // burst.
            await Task.Delay(10);

            await ConfigureForCollection();

            await Task.Delay(50);
        }
        else
        {
            Logger.LogWarning("Automatic novatel configuration skipped");
        }

        _configuring = false;

        IsEnabled = true;
    }

    /// <summary>
    /// Sends the given command to the Novatel
    /// </summary>
    /// <param name="text"></param>
    public ValueTask SendCommand(string text)
    {
        return SerialPort.Write(text);
    }

    /// <summary>
    /// Sends the given bytes to the Novatel
    /// </summary>
    /// <param name="data"></param>
    public ValueTask SendCommand(byte[] data)
    {
        return SerialPort.Write(new ReadOnlyMemory<byte>(data));
    }

    /// <summary>
    /// Reads data from the serial port, aggregating it until it has a whole message ready.
    /// </summary>
    /// <param name="data"></param>
    public void ReceiveData(Span<byte> data)
    {
        foreach (var b in data)
        {
            ProcessData(b);
        }
    }

    /// <summary>
    /// Gets a string representing the interval in seconds at which the
    /// message streaming the solution is delivered to the machine controller
    /// </summary>
    /// <param name="updateRate">The <see cref="ReceiverUpdateRates"/> to translate</param>
    /// <returns>The value as a string to send as part of a command</returns>
    /// <exception cref="ArgumentOutOfRangeException">If given an unknown value for the <see cref="ReceiverUpdateRates"/></exception>
    /// <remarks>Novatel supports certain update frequencies</remarks>
    internal static string GetUpdateFrequency(ReceiverUpdateRates updateRate)
    {
        // The values are the log periods in seconds, the inverse of the rate in hertz; for
        // example, Five gives 0.2 seconds.
        return updateRate switch
        {
            ReceiverUpdateRates.One => "1",
            ReceiverUpdateRates.Two => "0.5",
            ReceiverUpdateRates.Five => "0.2",
            ReceiverUpdateRates.Ten => "0.1",
            ReceiverUpdateRates.Twenty => "0.05",
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    public event EventHandler<GnssDataReceivedEventArgs>? ProprietaryDataReceived;

    /// <summary>
    /// Sends the given command to the novatel
    /// </summary>
    /// <param name="command">The command to send</param>
    /// <param name="wait">Whether to wait for acknowledgement of the command from the receiver</param>
    /// <remarks>Some commands must wait for a reply.</remarks>
    protected internal async Task<DeviceCommandResult> SendCommand(NovatelCommand command, bool wait)
    {
        // Without wait, the result is returned possibly still pending; the caller can await it
        // later.
        var result = await SendCommand(command);

        if (wait)
        {
            await result.AsTask();

            if (!result.CompletedSuccessfully)
            {
                Logger.LogWarning("Novatel Command {command} failed. '{exception}'", command, result.Exception);
            }
        }

        return result;
    }

    /// <summary>
    /// Sends the given command to the novatel without waiting for its acknowledgement
    /// </summary>
    /// <param name="command">The command to send</param>
    protected internal async Task<DeviceCommandResult> SendCommand(NovatelCommand command)
    {
        var result = new DeviceCommandResult(command.Key.ToString());
        EventHandler<NovatelReplyArgs>? handler = null;

        // setup a handler
        handler = delegate (object? sender, NovatelReplyArgs args)
        {
            // if it's been handled already, skip it
            if (args.Handled)
            {
                return;
            }

            // it could be related. when parse returns true, we're done
            if (command.TryParse(args, out var handled))
            {
                args.Handled = true;

                if (handled)
                {
                    NovatelDataReceived -= handler;
                    result.Complete();
                }


                Logger.LogDebug("NOVATEL command {command} handled response [{args}]", command, args);
            }
            else
            {
                Logger.LogDebug("Command {command} is still outstanding", command);
            }
        };

        // A timeout is enforced only when it is positive. With zero or less, the result completes
        // only when a reply arrives or the port is closed.
        if (command.Timeout > TimeSpan.Zero)
        {
            async Task TimeOutCommand()
            {
                Logger.LogDebug("Sending novatel command {command} with timeout {timeout}", command.Key, command.Timeout);

                try
                {
                    await result.AsTask(command.Timeout);
                }
                catch (OperationCanceledException)
                {
                    var message = $"Timeout after {command.Timeout.TotalMilliseconds} ms on command key {command.Key}";

                    Logger.LogWarning(message);

                    // stop listening for the response we won't receive it.
                    NovatelDataReceived -= handler;
                    result.Complete(new TimeoutException(message));
                }
                catch (TimeoutException)
                {
                    var message = $"Timeout after {command.Timeout.TotalMilliseconds} ms on command key {command.Key}";

                    Logger.LogWarning(message);

                    // stop listening for the response we won't receive it.
                    NovatelDataReceived -= handler;
                    result.Complete(new TimeoutException(message));
                }
            }

            // The timeout watcher runs without being awaited, so this method returns as soon as
            // the command is written.
            Task.Run(TimeOutCommand).SafeFireAndForget();
        }

        //we attach the handler before sending the command because the Novatel OEM6 processes commands very quickly
        //and could send a result before auto logging starts.
        NovatelDataReceived += handler;

        Logger.LogDebug("NOVATEL OUT: [{command}]", command);

        // A closed port fails the result at once. The handler stays attached and is only removed
        // if a timeout is set.
        if (!SerialPort.IsOpen)
        {
            result.Complete(new IOException("Serial port was closed when attempting to send Novatel command"));
        }
        else
        {
            await command.Send(SerialPort);
        }

        return result;
    }

    protected override async Task DisableDiagnosticsCore()
    {
        if (AllowConfiguration && IsEnabled)
        {
            Logger.LogInformation("Exiting diagnostics and reconfiguring receivier for collection");

            // configure the novatel
            await ConfigureForCollection();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            SerialPort?.Dispose();
        }

        base.Dispose(disposing);
    }

    protected override ValueTask DisposeAsyncCore()
    {
        return SerialPort?.DisposeAsync() ?? ValueTask.CompletedTask;
    }

    protected override async Task EnableDiagnosticsCore()
    {
        // Nothing is sent when diagnostics are already on, or when the device is disabled or
        // configuration is not allowed.
        if (IsDiagnosticsEnabled)
        {
            return;
        }

        if (AllowConfiguration && IsEnabled)
        {
            // configure the novatel
            await ConfigureForDiagnostics();
        }
    }

    /// <summary>
    /// Raised when the Novatel receives a command
    /// </summary>
    private event EventHandler<NovatelReplyArgs>? NovatelDataReceived;

    /// <summary>
    /// triggers <see cref="NovatelDataReceived"/>
    /// </summary>
    /// <param name="args"></param>
    private void OnNovatelDataReceived(NovatelReplyArgs args)
    {
        NovatelDataReceived?.Invoke(this, args);
    }

    /// <summary>
    /// Triggers the Novatel data receive event
    /// </summary>
    /// <param name="e">The string to notify about</param>
    /// <returns>An instance of <see href="U:NovatelReplyArgs"/> created to trigger the event</returns>
    protected virtual NovatelReplyArgs OnNovatelDataReceived(string e)
    {
        if (_configuring)
        {
            Logger.LogInformation("NOVATEL IN: [{0}]", e.Trim());
        }

        var args = new NovatelReplyArgs(e);

        OnNovatelDataReceived(args);

        return args;
    }

    /// <summary>
    /// Triggers the Novatel data receive event
    /// </summary>
    /// <param name="e">The bytes to notify about</param>
    /// <returns>An instance of <see href="U:NovatelReplyArgs"/> created to trigger the event</returns>
    protected virtual NovatelReplyArgs OnNovatelDataReceived(byte[] e)
    {
        if (_configuring)
        {
            Logger.LogInformation("NOVATEL IN: [{0}]", BitConverter.ToString(e));
        }

        var args = new NovatelReplyArgs(e);

        OnNovatelDataReceived(args);

        return args;
    }

    /// <summary>
    /// Raises the <see href="U:ProprietaryDataReceived"/> event.
    /// </summary>
    /// <param name="e"><see cref="GnssDataReceivedEventArgs"/> that contains the event data</param>
    protected virtual void OnProprietaryDataReceived(GnssDataReceivedEventArgs e)
    {
        ProprietaryDataReceived?.Invoke(this, e);
    }

    /// <summary>
    /// Runs the byte through whatever state machine is available and collects the string or bytes that the device is sending out.
    /// </summary>
    /// <param name="data">The data to process.</param>
    protected virtual void ProcessData(byte data)
    {
        // A start character while waiting begins a text message. The order of these branches
        // matters: the text states are checked before the binary ones, so bytes inside text are
        // never read as sync bytes.
        if (data is (byte)'#' or (byte)'$' or (byte)'<' && State == NovatelReadState.WaitingForData)
        {
            State = NovatelReadState.ReceivingAsciiData;
            _stringBuilder.Append(Encoding.ASCII.GetChars(new[] { data }));
        }
        else if (data is (byte)'#' or (byte)'$' or (byte)'<' && State == NovatelReadState.ReceivingAsciiData)
        {
            // this is the end of a line of some kind.
            _stringBuilder.Clear();
            State = NovatelReadState.WaitingForData;
        }
        else if (data == (byte)'\n' && State == NovatelReadState.ReceivingAsciiData)
        {
            _stringBuilder.Append(Encoding.ASCII.GetChars(new[] { data }));

            var asciiData = _stringBuilder.ToString();

            // Position sentences that begin with "$" go straight to DataReceived outside
            // configuration. During configuration they go through reply matching instead, so
            // command replies can be seen.
            if (asciiData.StartsWith("$") && _configuring == false)
            {
                // write back to raw data
                var byteCount = Encoding.ASCII.GetByteCount(asciiData);
                var memory = MemoryPool<byte>.Shared.Rent(byteCount);
                Encoding.ASCII.GetBytes(asciiData, memory.Memory.Span);

                // GnssDataReceivedEventArgs.Create assumes ownership of the memory owner and disposes of it
                using var args = GnssDataReceivedEventArgs.Create(memory, byteCount,
                    _receiveTimeStopwatch.Elapsed);

                RaiseDataReceived(args);
            }
            else
            {
                if (_configuring)
                {
                    Trace.WriteLine(asciiData);
                }

                ProcessNovatelAsciiData(asciiData);
            }

            _stringBuilder.Clear();
            State = NovatelReadState.WaitingForData;
        }
        else if (State == NovatelReadState.ReceivingAsciiData)
        {
            _stringBuilder.Append(Encoding.ASCII.GetChars(new[] { data }));
        }
        else if (data == (byte)'\xAA')
        {
            if (State == NovatelReadState.WaitingForData)
            {
                State = NovatelReadState.StartSyncByte1;

                try
                {
                    _byteBuffer[_byteBufferLength] = data;
                }
                catch (IndexOutOfRangeException)
                {
                    var message = $"Validate Byte:WaitingForData,byteBufferLength:{_byteBufferLength},IndexOutOfRange,{_byteBuffer.Length}";
                    Logger.LogError(message);
                    _byteBufferLength = 0;
                    _headerLength = 0;
                    _dataLength = 0;
                    _byteBuffer[_byteBufferLength] = data;
                }

                _byteBufferLength++;
            }
            else if (State == NovatelReadState.StartSyncByte1 ||
                     State == NovatelReadState.StartSyncByte2)
            {
                State = NovatelReadState.WaitingForData;
                _byteBufferLength = 0;
            }
            else if (State == NovatelReadState.ReceivingBinaryData)
            {
                try
                {
                    _byteBuffer[_byteBufferLength] = data;
                    _byteBufferLength++;
                }
                catch (IndexOutOfRangeException)
                {
                    var message = $"Validate Byte:ReceivingBinaryData1,byteBufferLength:{_byteBufferLength},IndexOutOfRange,{_byteBuffer.Length}";
                    Logger.LogError(message);
                    _byteBufferLength = 0;
                    _headerLength = 0;
                    _dataLength = 0;
                    State = NovatelReadState.WaitingForData;
                }
            }
        }
        else if (data == (byte)'\x44')
        {
            if (State == NovatelReadState.StartSyncByte1)
            {
                State = NovatelReadState.StartSyncByte2;

                try
                {
                    _byteBuffer[_byteBufferLength] = data;
                    _byteBufferLength++;
                }
                catch (IndexOutOfRangeException)
                {
                    var message = $"Validate Byte:StartSyncByte2,byteBufferLength:{_byteBufferLength},IndexOutOfRange,{_byteBuffer.Length}";
                    Logger.LogError(message);
                    _byteBuffer[0] = 0xAA;
                    _byteBuffer[1] = data;
                    _byteBufferLength = 2;
                }
            }
            else if (State == NovatelReadState.StartSyncByte2)
            {
                State = NovatelReadState.WaitingForData;
                _byteBufferLength = 0;
            }
            else if (State == NovatelReadState.ReceivingBinaryData)
            {
                try
                {
                    _byteBuffer[_byteBufferLength] = data;
                    _byteBufferLength++;
                }
                catch (IndexOutOfRangeException)
                {
                    var message = $"Validate Byte:ReceivingBinaryData2,byteBufferLength:{_byteBufferLength},IndexOutOfRange,{_byteBuffer.Length}";
                    Logger.LogError(message);
                    _byteBufferLength = 0;
                    _headerLength = 0;
                    _dataLength = 0;
                    State = NovatelReadState.WaitingForData;
                }
            }
        }
        else if (data == (byte)'\x12')
        {
            if (State == NovatelReadState.StartSyncByte2)
            {
                State = NovatelReadState.ValidSyncFrameReceived;

                try
                {
                    _byteBuffer[_byteBufferLength] = data;
                    _byteBufferLength++;
                }
                catch (IndexOutOfRangeException)
                {
                    var message = $"Validate Byte:ValidSyncFrameReceived,byteBufferLength:{_byteBufferLength},IndexOutOfRange,{_byteBuffer.Length}";
                    Logger.LogError(message);
                    _byteBuffer[0] = 0xAA;
                    _byteBuffer[1] = (byte)'\x44';
                    _byteBuffer[2] = data;
                    _byteBufferLength = 3;
                }
            }
            else if (State == NovatelReadState.ReceivingBinaryData)
            {
                try
                {
                    _byteBuffer[_byteBufferLength] = data;
                    _byteBufferLength++;
                }
                catch (IndexOutOfRangeException)
                {
                    var message = $"Validate Byte:ReceivingBinaryData3,byteBufferLength:{_byteBufferLength},IndexOutOfRange,{_byteBuffer.Length}";
                    Logger.LogError(message);
                    _byteBufferLength = 0;
                    _headerLength = 0;
                    _dataLength = 0;
                    State = NovatelReadState.WaitingForData;
                }
            }
        }
        else if (_byteBufferLength == 3 && State == NovatelReadState.ValidSyncFrameReceived)
        {
            State = NovatelReadState.ReceivingBinaryData;
            _headerLength = data;

            try
            {
                _byteBuffer[_byteBufferLength] = data;
                _byteBufferLength++;
            }
            catch (IndexOutOfRangeException)
            {
                var message = $"Validate Byte:AtHeaderLengthOffset,byteBufferLength:{_byteBufferLength},IndexOutOfRange,{_byteBuffer.Length}";
                Logger.LogError(message);
                _byteBufferLength = 0;
                _headerLength = 0;
                _dataLength = 0;
                State = NovatelReadState.WaitingForData;
            }
        }
        else if (_byteBufferLength == 9 && State == NovatelReadState.ReceivingBinaryData)
        {
            try
            {
                _byteBuffer[_byteBufferLength] = data;
                //little endian message data length
                _dataLength = EndianAwareBitConverter.ToUInt16(_byteBuffer, _byteBufferLength - 1, Endianness.LittleEndian);
                _byteBufferLength++;
            }
            catch (IndexOutOfRangeException)
            {
                var message = $"Validate Byte:binaryDataLengthByte2Offset,byteBufferLength:{_byteBufferLength},IndexOutOfRange,{_byteBuffer.Length}";
                Logger.LogError(message);
                _byteBufferLength = 0;
                _headerLength = 0;
                _dataLength = 0;
                State = NovatelReadState.WaitingForData;
            }
        }
        else if (State == NovatelReadState.ReceivingBinaryData)
        {
            try
            {
                _byteBuffer[_byteBufferLength] = data;
                _byteBufferLength++;
            }
            catch (IndexOutOfRangeException)
            {
                var message = $"Validate Byte:ReceivingBinaryData4,byteBufferLength:{_byteBufferLength},IndexOutOfRange,{_byteBuffer.Length} header:{_headerLength} data:{_dataLength}";
                Logger.LogError(message);
                _byteBufferLength = 0;
                _headerLength = 0;
                _dataLength = 0;
                State = NovatelReadState.WaitingForData;
            }
        }

        // A binary frame is complete when the count reaches header length plus body length plus
        // four trailing bytes; for example, a header length of 28 and a body length of 100
        // complete at 132 bytes. The check waits for at least 9 bytes so that it never runs while
        // the body length is still zero.
        if (_byteBufferLength >= 9 && _byteBufferLength == _headerLength + _dataLength + 4 && State == NovatelReadState.ReceivingBinaryData)
        {
            //last byte data processed copy all byteBuffer to binary data to process
            var binaryBytes = new byte[_byteBufferLength];
            Buffer.BlockCopy(_byteBuffer, 0, binaryBytes, 0, _byteBufferLength);

            ProcessNovatelBinaryData(binaryBytes);

            _byteBufferLength = 0;
            _headerLength = 0;
            _dataLength = 0;
            State = NovatelReadState.WaitingForData;
        }
        else if (_byteBufferLength >= 9 && _byteBufferLength > _headerLength + _dataLength + 4 && State == NovatelReadState.ReceivingBinaryData)
        {
            var message = $"byte buffer length passed expected length. Expected:{_headerLength + _dataLength + 4} current:{_byteBufferLength} binaryDataLengthByte2Offset:{9} header:{_headerLength} dataLength{_dataLength}";

            Logger.LogError(message);
            Logger.LogError(Encoding.ASCII.GetString(_byteBuffer, 0, _byteBufferLength));

            //last byte data processed copy all byteBuffer to binary data to process
            var binaryBytes = new byte[_byteBufferLength];

            Buffer.BlockCopy(_byteBuffer, 0, binaryBytes, 0, _byteBufferLength);


            ProcessNovatelBinaryData(binaryBytes);

            _byteBufferLength = 0;
            _headerLength = 0;
            _dataLength = 0;
            State = NovatelReadState.WaitingForData;
        }
    }

    /// <summary>
    /// Raises the <see href="U:DataReceived"/> event.
    /// </summary>
    /// <param name="e"><see cref="GnssDataReceivedEventArgs"/> that contains the event data</param>
    protected virtual void RaiseDataReceived(GnssDataReceivedEventArgs e)
    {
        if (_configuring)
        {
            Logger.LogInformation("NOVATEL IN: [{0}]", e.AsciiData.Trim());
        }

        DataReceived?.Invoke(this, e);
    }

    protected virtual void RaiseIsEnabledChanged(bool e)
    {
        IsEnabledChanged?.Invoke(this, e);
    }

    protected override Task RefreshSettingsCore()
    {
        GenericSettings.LoadSettings(this, _configuration, _loggerFactory.CreateLogger(nameof(GenericSettings)));

        return Task.CompletedTask;
    }

    /// <summary>
    /// Settings are saved first, then the receiver is reconfigured only while it is enabled,
    /// allowed to be configured, and the port is open.
    /// </summary>
    protected override async Task SaveSettingsCore()
    {
        GenericSettings.SaveSettings(this, _configuration, _loggerFactory.CreateLogger(nameof(GenericSettings)));

        if (IsEnabled && AllowConfiguration && SerialPort.IsOpen)
        {
            await ConfigureForCollection();
        }
    }

    /// <summary>
    /// Tells the Novatel to configure for data collection (mapping)
    /// </summary>
    private async Task ConfigureForCollection(ReceiverUpdateRates? updateRate = null)
    {
        // Clearing this flag lets the next diagnostics request send its extra logs again.
        _diagnosticsConfigured = false;

        // The prior flag is restored, so a call made from diagnostics leaves it set for the rest
        // of that setup.
        var priorSetting = _configuring;
        _configuring = true;

        updateRate ??= UpdateRate;

        // step 1: ISSUE THE UNLOG COMMAND
        // simple way to clear up anything that may be going on
        var unlogAllResult = await SendCommand(NovatelCommand.UnlogAll);

        // wait for command to complete
        await unlogAllResult.AsTask();

        if (!unlogAllResult.CompletedSuccessfully || unlogAllResult.Exception != null)
        {
            Logger.LogError("Failed to receive response from unlogall command. {0}", unlogAllResult.Exception);
            _configuring = false;
            throw new DeviceEnableException($"Failed to receive response from novatel receiver after sending command on port { PortName} baud { BaudRate}");
        }

        Trace.WriteLine($"Time to unlog {unlogAllResult.CompletionTime?.TotalMilliseconds} ms");

        // step 2: OVERALL CONFIGURATION:

        // setup to gga message, which is used for our fix status
        await SendCommand((NovatelCommand.LogGga).AtFrequency(updateRate.Value), true);

        // setup the vtg message, so we can get speed
        var collectionResult = await SendCommand((NovatelCommand.LogVtg).AtFrequency(updateRate.Value).AwaitString(), true);

        // The flag is restored before the radar and save commands, so their replies are handled as
        // they would be after configuration.
        _configuring = priorSetting;
        if (collectionResult.CompletedSuccessfully)
        {
            Logger.LogInformation("Configured for collection");
        }
        else
        {
            Logger.LogWarning("Failed to configure Novatel for collection. {0}", collectionResult.Exception);
        }

        // setup radar output
        await SendCommand((NovatelCommand.RadarConfig).AtFrequency(RadarFrequency).AtUpdateRate(UpdateRate), true);

        // Saving is sent without waiting for its reply.
        await SendCommand(NovatelCommand.SaveConfig);
    }

    /// <summary>
    /// Tells the novatel to send messages for position diagnostics instead
    /// </summary>
    private async Task ConfigureForDiagnostics()
    {
        // Repeated requests do nothing until collection is configured again.
        if (_diagnosticsConfigured)
        {
            return;
        }

        _diagnosticsConfigured = true;
        _configuring = true;

        Logger.LogInformation("Configuring Novatel for diagnostics");

        // they are asking for updates, but if the updates are coming fast and we're on 
        // longer range radio speeds, then things don't look great.
        var updateRate = UpdateRate;
        // This compares the enum's numeric value, so it depends on how ReceiverUpdateRates is
        // numbered. Rates above it are lowered to Five and collection is reconfigured at that rate
        // first.
        if ((int)updateRate > 10)
        {
            Logger.LogInformation("Update rate is too fast for diagnostics");

            var converter = new UpdateRatePickList();
            var original = converter.ConvertToDisplay(UpdateRate);
            var lower = converter.ConvertToDisplay(ReceiverUpdateRates.Five);

            ToastNotificationPost.SendWarning($"Setting update rate to {lower} because {original} is too fast for diagnostics", "Slowing Diagnostics Update Rate");

            updateRate = ReceiverUpdateRates.Five;

            await ConfigureForCollection(updateRate);
        }

        // Position messages
        await SendCommand((NovatelCommand.LogGsa).AtFrequency(updateRate), true); // DOP/Accuracy message

        // add the GSV message if we're on higher bit rates
        // Satellites in view
        if (BaudRate > 50000)
        {
            await SendCommand((NovatelCommand.LogGsv).AtFrequency(updateRate).AwaitString(), true);
        }
        else
        {
            // uses up too much bandwidth and locks up the COM ports.
            await Task.Delay(100);
        }

        _configuring = false;
    }

    private void LoadDefaults()
    {
        UpdateRate = ReceiverUpdateRates.Ten;
        AllowConfiguration = true;
    }

    private void ProcessNovatelAsciiData(string asciiData)
    {
        Trace.WriteLine(asciiData);

        // Text that no pending command claims is passed on as proprietary data.
        var args = OnNovatelDataReceived(asciiData);

        if (!args.Handled)
        {
            // hand within the result back to the GPS data provider framework
            var byteCount = Encoding.ASCII.GetByteCount(asciiData);

            // we don't know what this data might be, so we'll just pass it along without parsing it.
            var memory = MemoryPool<byte>.Shared.Rent(byteCount);

            Encoding.ASCII.GetBytes(asciiData, memory.Memory.Span);

            // GnssDataReceivedEventArgs.Create assumes ownership of the memory owner and disposes of it
            using var receivedArgs = GnssDataReceivedEventArgs.Create(memory, byteCount, _receiveTimeStopwatch.Elapsed);
            OnProprietaryDataReceived(receivedArgs);
        }
    }

    /// <summary>
    /// Takes a binary packet and processes it.
    /// </summary>
    /// <param name="binaryBytes">The bytes to process.</param>
    private void ProcessNovatelBinaryData(byte[] binaryBytes)
    {
        Trace.WriteLine(BitConverter.ToString(binaryBytes));

        OnNovatelDataReceived(binaryBytes);
    }

    private void RegisterProperties()
    {
        //register properties
        var grouping = new DevicePropertyGrouping("settings", "Novatel");
        RegisterProperty(() => AllowConfiguration, new DevicePropertyMetadata("Configure on Connect", "'Yes' if you want the recommended Melbevo configurations to be sent to the Novatel upon connection. This will overwrite existing logging configurations that may have been setup on the Novatel receiver."), new DevicePropertyValueMetadata(new YesNoBooleanFormatter())).AsSetting(grouping);
        RegisterProperty(() => UpdateRate, new DevicePropertyMetadata("Update Rate", "The update rate at which data should be sent by the receiver"), new DevicePropertyValueMetadata(new UpdateRatePickList())).AsSetting(grouping);
        RegisterProperty(() => RadarFrequency, new DevicePropertyMetadata("Radar Frequency", "The frequency step for the radar output (speed pulse)"), new DevicePropertyValueMetadata(new RadarFrequencyPickList())).AsSetting(grouping);
    }

    /// <summary>
    /// A rising carrier detect is treated as the pulse. Pulses closer than 900 ms to the previous
    /// one are reported as errors, yet they still reset the reference time.
    /// </summary>
    private void WhenPinChanges(object? sender, SerialPortPinChangedEventArgs e)
    {
        // detect the m2k pulse on the serial port, ignoring false readings after a few milliseconds
        if (PulseEnabled && e.EventType == SerialPinChange.CDChanged && SerialPort.CDHolding)
        {
            if ((DateTime.UtcNow - _lastPulse).TotalMilliseconds < 900)
            {
                Error?.Invoke(this, new GnssDeviceErrorEventArgs(new InvalidDataException("Pulse came too early to be considered a PPS signal"), false));
                _lastPulse = DateTime.UtcNow;
                return;
            }

            _lastPulse = DateTime.UtcNow;
            PulseReceived?.Invoke(this, EventArgs.Empty);
        }
    }

    internal enum NovatelReadState
    {
        WaitingForData,
        StartSyncByte1,
        StartSyncByte2,
        ValidSyncFrameReceived,
        ReceivingAsciiData,
        ReceivingBinaryData
    }
}
