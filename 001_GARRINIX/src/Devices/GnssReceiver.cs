/*
 * Abstract base for a GNSS receiver that sits between a data provider and an NMEA processor. It
 * detects the receiver, routes incoming bytes either to pending command reply handlers or to NMEA
 * parsing, and forwards processor events. Detect subscribes to the provider, enables it if needed,
 * lets the subclass start probing, waits on a per-call ManualResetEvent, and then asks
 * OnDetectionCompleted for the verdict. Commands register a tuple of command, reply handler and
 * result in CommandHandlers, with a watchdog task for timed replies. Incoming data flows through
 * WhenDataReceived, the subclass preview and HandleReplyData, which offers it to handlers in list
 * order before the NMEA processor. Handlers are removed lazily through a queue that is purged
 * under the CommandHandlers lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SELVEREN.Common;
using SELVEREN.Common.Logging;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using GARRINIX.Properties;

namespace GARRINIX.Devices
{
    public abstract class GnssReceiver
        : IGnssReceiver
    {
        // ReSharper disable once InconsistentNaming
        private readonly List<Tuple<ReceiverCommand, EventHandler<ReceiverReplyArgs>, DeviceCommandResult>>
            _commandHandlersToRemove
                = new List<Tuple<ReceiverCommand, EventHandler<ReceiverReplyArgs>, DeviceCommandResult>>();

        private readonly ConfigurationContainer _configurations;

        /// <summary>
        /// Each entry is the command, its reply handler and its result. List order is the order in
        /// which handlers see reply data, so an entry inserted at index 0 gets the first look.
        /// Access is synchronised by locking on this list itself.
        /// </summary>
        protected readonly List<Tuple<ReceiverCommand, EventHandler<ReceiverReplyArgs>, DeviceCommandResult>>
            CommandHandlers
                = new List<Tuple<ReceiverCommand, EventHandler<ReceiverReplyArgs>, DeviceCommandResult>>();

        /// <summary>
        /// Exists only during a Detect call and is disposed and nulled when it ends. It is set by
        /// SignalDetectionResponseReceived, by a provider disable, or by too many errors. Readers
        /// copy it to a local first because Detect can replace or null it from another thread.
        /// </summary>
        private ManualResetEvent _detectDataEvent;

        /// <summary>
        /// Defaults allow 4 detection errors and a 1100 ms first wait. An NmeaGnssDevice is used
        /// when no processor is supplied. Only the four events subscribed here are re-raised by
        /// this class, and Dispose(true) unsubscribes them.
        /// </summary>
        protected GnssReceiver(ILogger logger, INmeaProcessor nmeaProcessor = null)
        {
            Logger = logger;
            MaxDetectionErrorCount = 4;
            DetectionTimeout = 1100;

            _configurations = new ConfigurationContainer(logger);

            NmeaProcessor = nmeaProcessor ?? new NmeaGnssDevice(logger);
            NmeaProcessor.Error += OnNmeaProcessorError;
            NmeaProcessor.NmeaParseFailed += OnNmeaParseFailed;
            NmeaProcessor.GnssPositionReceived += OnNmeaProcessorPositionReceived;
            NmeaProcessor.NmeaReceived += OnNmeaDataReceived;
        }

        public abstract string ReceiverName { get; }

        public bool DetectionSuccessful { get; protected set; }

        /// <summary>
        /// Counts data events in the current Detect call and is reset to 0 when it ends. It decides
        /// between the Timeout and NoData results.
        /// </summary>
        protected uint DetectionDataReceived { get; private set; }
        protected int DetectionTimeout { get; set; }

        protected int ErrorCount { get; private set; }

        protected bool IsDetecting { get; private set; }

        protected int MaxDetectionErrorCount { get; set; }

        /// <summary>
        /// Incremented for each command that SendCommand(ReceiverCommand) actually hands to the
        /// provider, and reset by OnPreviewSave.
        /// </summary>
        protected int SaveCommandsSent { get; private set; }

        /// <summary>
        /// Unlike DetectionDataReceived, it survives across Detect calls and is reset only by
        /// UnsubscribeDataProvider or a provider disable. GetTimeoutOffset uses it to pick a longer
        /// timeout once the line has produced more than one data event.
        /// </summary>
        protected uint TotalDetectionDataReceived { get; private set; }

        internal string DetectionHint { get; set; }

        public void Dispose()
        {
            Dispose(true);
        }

        protected abstract bool OnDetectionCompleted();

        protected abstract void OnDetectionStart(IGnssDataProvider dataProvider);

        protected abstract bool OnPreviewDataReceived(GnssDataReceivedEventArgs e);

        #region nmea processor

        public INmeaProcessor NmeaProcessor { get; }

        /// <summary>
        /// The provider lives on the NMEA processor, so receiver and processor always share the
        /// same instance.
        /// </summary>
        public IGnssDataProvider DataProvider
        {
            get => NmeaProcessor.DataProvider;
            protected set => NmeaProcessor.DataProvider = value;
        }

        public bool IsConnected => DataProvider != null && DataProvider.IsEnabled;

        #endregion

        #region configuration management

        ConfigurationContainer IConfigurationManager.Container => _configurations;

        public ConfigurationGroup Configurations => _configurations.Configurations;

        public int TotalConfigurations => _configurations.TotalConfigurations;

        #endregion

        #region ILogProvider Members

        public ILogger Logger { get; }

        #endregion

        #region device detection

        /// <summary>
        /// A provider still attached from earlier is detached first, so that no handlers stay
        /// subscribed twice. The result is left null unless the timeout path sets it, and the
        /// finally block resolves it. Counters and the event are always reset before returning, and
        /// any exception from the try block still passes through the finally block.
        /// </summary>
        public virtual DetectionResult Detect(IGnssDataProvider dataProvider)
        {
            if (DataProvider != null)
            {
                Logger.Warn("Data provider was not previously unsubscribed before detection");

                UnsubscribeDataProvider(DataProvider);
            }

            DataProvider = dataProvider;

            var wasDisabled = false;
            DetectionSuccessful = false;
            Logger.DebugFormatted("Detecting {0} receiver data", ReceiverName);

            _detectDataEvent?.Dispose();
            _detectDataEvent = new ManualResetEvent(false);
            IsDetecting = true;
            ErrorCount = 0;

            DetectionResult? result = default;

            try
            {
                dataProvider.DataReceived += WhenDataReceived;
                dataProvider.Error += WhenErrorReceived;
                dataProvider.IsEnabledChanged += WhenDataProviderEnabledChanges;

                if (!dataProvider.IsEnabled)
                {
                    Logger.Info("Enabling data provider for detection");
                    dataProvider.Enable();
                    wasDisabled = true;
                }

                OnDetectionStart(dataProvider);

                // With the default 1100 ms, if nothing arrives the timeout path runs at once. If
                // data arrived and ErrorCount is below the maximum, a second 550 ms wait follows.
                // If data arrived but errors have reached the maximum, the block is skipped and
                // result stays null for the finally block.
                if (!_detectDataEvent.WaitOne(DetectionTimeout))
                    if (DetectionDataReceived == 0 || DetectionDataReceived > 0 &&
                        ErrorCount < MaxDetectionErrorCount && !_detectDataEvent.WaitOne(DetectionTimeout / 2))
                    {
                        Logger.DebugFormatted("No receiver data detected on {0}", ReceiverName);

                        UnsubscribeDataProvider(dataProvider);

                        OnDetectionTimeout();

                        result = DetectionDataReceived > 0
                            ? DetectionResult.Timeout
                            : DetectionResult.NoData;
                    }
            }
            finally
            {
                // The subclass verdict wins even after the timeout path has unsubscribed, which is
                // why the subscriptions are rebuilt below.
                if (OnDetectionCompleted())
                {
                    DetectionSuccessful = true;
                    // The timeout path or WhenErrorReceived may have cleared DataProvider and its
                    // events, so both are restored for the successful receiver.
                    dataProvider.DataReceived -= WhenDataReceived;
                    dataProvider.Error -= WhenErrorReceived;
                    dataProvider.IsEnabledChanged -= WhenDataProviderEnabledChanges;
                    // Removing before adding leaves exactly one subscription of each handler,
                    // whether or not the timeout or error path already removed them.
                    dataProvider.DataReceived += WhenDataReceived;
                    dataProvider.Error += WhenErrorReceived;
                    dataProvider.IsEnabledChanged += WhenDataProviderEnabledChanges;
                    DataProvider = dataProvider;

                    result = OnDetectionSuccessful();
                }
                else
                {
                    DetectionSuccessful = false;

                    UnsubscribeDataProvider(dataProvider);

                    OnDetectionFailed();

                    // A timeout result is kept unless errors reached the maximum. For example,
                    // ErrorCount 5 gives ErrorOut, a null result with ErrorCount 2 gives
                    // ReceiverReplyFailed, and a null result with no errors and no data gives
                    // NoData.
                    if (result == null || ErrorCount >= MaxDetectionErrorCount)
                    {
                        result = ErrorCount >= MaxDetectionErrorCount
                            ? DetectionResult.ErrorOut
                            : DetectionResult.ReceiverReplyFailed;

                        if (ErrorCount == 0 && DetectionDataReceived == 0)
                            result = DetectionResult.NoData;
                    }

                    // The provider is disabled again only if this call enabled it, so a provider
                    // the caller had already enabled is left enabled.
                    if (wasDisabled) dataProvider.Disable();

                    DataProvider = null;
                }

                IsDetecting = false;

                _detectDataEvent.Dispose();
                _detectDataEvent = null;
                ErrorCount = 0;
                DetectionDataReceived = 0;
            }

            return result.Value;
        }

        /// <summary>
        /// Lets a subclass, typically inside OnDetectionStart, block until a detection response is
        /// signalled. It returns false when not detecting, when the event is gone, or when the wait
        /// times out.
        /// </summary>
        protected bool WaitDetectionResponse(int timeout = 100)
        {
            if (IsDetecting)
            {
                var detectDataEvent = _detectDataEvent;
                if (detectDataEvent != null)
                    return detectDataEvent.WaitOne(timeout);
            }

            return false;
        }

        /// <summary>
        /// Only a disable does anything. Every pending, undisposed command result fails with an
        /// IOException and the list is emptied. Detect's wait is released so it does not sit out
        /// the full timeout.
        /// </summary>
        protected virtual void WhenDataProviderEnabledChanges(object sender, bool e)
        {
            if (!e)
            {
                lock (CommandHandlers)
                {
                    Logger.InfoFormatted("GNSS receiver data provider disabled with {0} pending commands",
                        CommandHandlers.Count);

                    foreach (var commandResult in CommandHandlers)
                        if (!commandResult.Item3.Disposed)
                            commandResult.Item3.Complete(new IOException("Data provider disabled"), false);

                    CommandHandlers.Clear();
                }

                _detectDataEvent?.Set();

                TotalDetectionDataReceived = 0;
            }
        }

        /// <summary>
        /// During detection each data event is counted. On a serial provider a break state, or an
        /// exception while reading it, also counts as an error. OnPreviewDataReceived can then
        /// consume the data; otherwise it goes to HandleReplyData.
        /// </summary>
        internal void WhenDataReceived(object sender, GnssDataReceivedEventArgs e)
        {
            if (IsDetecting)
            {
                DetectionDataReceived++;
                TotalDetectionDataReceived++;

                if (DataProvider is SerialPortGnssDataProvider provider)
                    try
                    {
                        if (provider.SerialPort.BreakState) ErrorCount++;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex.Message, ex);
                        ErrorCount++;
                    }
            }

            if (!OnPreviewDataReceived(e))
                HandleReplyData(e);
        }

        #endregion

        #region send data

        public ReceiverUpdateRates EstimatedUpdateRate => NmeaProcessor.EstimatedUpdateRate;

        public event EventHandler<ReceiverCommand> CommandTimeout;

        /// <summary>
        /// The wait budget is the command timeout plus 500 ms plus the baud offset. For example, a
        /// 2000 ms command at 9600 baud outside detection waits 2000 + 500 + 10000 = 12500 ms. When
        /// wait is true, the returned result has already been through Dispose.
        /// </summary>
        public DeviceCommandResult SendCommand(ReceiverCommand command, bool wait)
        {
            var result = SendCommand(command);
            if (wait)
            {
                if (!result.CommandWaitHandle.WaitOne(
                    (int) (command.Timeout.TotalMilliseconds + 500 + GetTimeoutOffset().TotalMilliseconds)))
                    Logger.ErrorFormatted("Timeout waiting for {0}", command);

                if (!result.CompletedSuccessfully)
                    Logger.WarnFormatted("Command {0} failed. '{1}'", command, result.Exception);

                // The watchdog holds this same lock while it waits, so disposal blocks until the
                // watchdog has finished with the result.
                lock (result)
                {
                    result.Dispose();
                }

                if (!command.HasReply)
                    //allow some extra processing time
                    Task.Delay(5).Wait();
            }

            return result;
        }

        /// <summary>
        /// If an equal command already has an undisposed entry, the existing result is returned and
        /// nothing is sent. With a closed provider the result completes with an IOException;
        /// otherwise the command sends itself through this receiver. Commands without a reply
        /// complete as soon as they are sent.
        /// </summary>
        public virtual DeviceCommandResult SendCommand(ReceiverCommand command)
        {
            if (!SetupCommandHandler(command, out var result))
                return result;

            Logger.DebugFormatted("OUT: {0}", command);

            if (DataProvider == null || !DataProvider.IsEnabled)
                result.Complete(
                    new IOException(string.Format(Resources.SerialPortClosedError, command)), true);
            else
            {
                SaveCommandsSent++;
                command.Send(this);
            }

            if (!command.HasReply) result.Complete(true);

            return result;
        }

        /// <summary>
        /// Raw strings bypass the command handlers and watchdog entirely. Text wrapped in brackets
        /// is sent as hex bytes, and text in braces with 0x prefixes is first rewritten into that
        /// bracket form.
        /// </summary>
        public virtual void SendCommand(string command)
        {
            if (DataProvider != null && DataProvider.IsEnabled)
            {
                var trimmedCommand = command.Trim();

                //hack for binary commands since there isn't an ule way to generate the command text.
                if (trimmedCommand.StartsWith("{") && trimmedCommand.EndsWith("}") && trimmedCommand.Contains("0x"))
                    trimmedCommand = "[" + trimmedCommand.TrimStart('{')
                                                         .TrimEnd('}')
                                                         .Trim()
                                                         .Replace("0x", string.Empty)
                                                         .Replace(", ", "-")
                                     + "]";

                if (trimmedCommand.StartsWith("[") && trimmedCommand.EndsWith("]"))
                    try
                    {
                        var list = new List<byte>();
                        var values = trimmedCommand.TrimStart('[').TrimEnd(']').Split('-');
                        foreach (var value in values)
                            list.Add(byte.Parse(value, NumberStyles.HexNumber));

                        DataProvider.SendCommand(list.ToArray());
                    }
                    catch (Exception ex)
                    {
                        // A bad hex item sends the untouched original string as text instead.
                        Logger.WarnFormatted("Failed to send {0} as binary data", command);
                        Logger.Warn(ex.Message, ex);
                        DataProvider.SendCommand(command);
                    }
                else
                    DataProvider.SendCommand(command);
            }
        }

        public virtual void Save(ISettingStore storage)
        {
            _configurations.Save(storage);
        }

        public event EventHandler<int> BaudRateChanged;

        /// <summary>
        /// Restarts SaveCommandsSent at zero so that it counts only commands sent after this call.
        /// </summary>
        public virtual void OnPreviewSave()
        {
            SaveCommandsSent = 0;
        }

        #endregion

        #region processed data

        public event EventHandler<GnssProcessedDataEventArgs> DataProcessed;

        #endregion

        public ReceiverConfiguration GetConfiguration(int key)
        {
            return _configurations.GetConfiguration(key);
        }

        #region error

        public event EventHandler<GnssDeviceErrorEventArgs> Error;

        #endregion

        #region nmea processer events

        /// <summary>
        /// These pass-through events attach handlers to the processor itself, so handlers receive
        /// whatever sender the processor raises with. GnssPositionReceived, NmeaParseFailed, Error
        /// and DataProcessed are instead re-raised by this class with itself as sender.
        /// </summary>
        public event EventHandler<GnssFixQualityChangedEventArgs> GnssFixQualityChanged
        {
            add => NmeaProcessor.GnssFixQualityChanged += value;
            remove => NmeaProcessor.GnssFixQualityChanged -= value;
        }

        public event EventHandler<GnssPositionReceivedEventArgs> GnssPositionReceived;

        public event EventHandler<GnssPositionStatusChangedEventArgs> GnssPositionStatusChanged
        {
            add => NmeaProcessor.GnssPositionStatusChanged += value;
            remove => NmeaProcessor.GnssPositionStatusChanged -= value;
        }

        public event EventHandler<GnssSatelliteInfoReceivedEventArgs> GnssSatelliteInfoReceived
        {
            add => NmeaProcessor.GnssSatelliteInfoReceived += value;
            remove => NmeaProcessor.GnssSatelliteInfoReceived -= value;
        }

        public event EventHandler<NmeaGgaStringEventArgs> GgaReceived
        {
            add => NmeaProcessor.GgaReceived += value;
            remove => NmeaProcessor.GgaReceived -= value;
        }

        public event EventHandler<NmeaEventArgs> NmeaChecksumFailed
        {
            add => NmeaProcessor.NmeaChecksumFailed += value;
            remove => NmeaProcessor.NmeaChecksumFailed -= value;
        }

        public event EventHandler<NmeaEventArgs> NmeaParseFailed;

        public event EventHandler<NmeaEventArgs> NmeaReceived
        {
            add => NmeaProcessor.NmeaReceived += value;
            remove => NmeaProcessor.NmeaReceived -= value;
        }

        public FixQuality FixQuality => NmeaProcessor.FixQuality;

        public FixType FixType => NmeaProcessor.FixType;

        public GnssPosition Position => NmeaProcessor.Position;

        public GnssPositionStatus Status => NmeaProcessor.Status;

        public GnssSatelliteInfo SatelliteInfo => NmeaProcessor.SatelliteInfo;

        public bool IsEnabled => NmeaProcessor.IsEnabled;

        public virtual void Disable()
        {
            NmeaProcessor.Disable();
        }

        public Task DisableAsync()
        {
            return NmeaProcessor.DisableAsync();
        }

        public virtual void Enable()
        {
            NmeaProcessor.Enable();
        }

        public Task EnableAsync()
        {
            return NmeaProcessor.EnableAsync();
        }

        #endregion

        #region configuration support

        public bool HasConfiguration(int key)
        {
            return _configurations.HasConfiguration(key);
        }

        #endregion

        #region sending commands

        /// <summary>
        /// Starts the command timer and appends to the end of the list, so existing handlers see
        /// replies first. The bool outcome is ignored, so a duplicate command gets back the
        /// existing result.
        /// </summary>
        public DeviceCommandResult SetupCommandHandler(ReceiverCommand command)
        {
            command.StartTimer();
            SetupCommandHandler(command, out var result, false);
            return result;
        }

        /// <summary>
        /// Returns false with the existing result when an equal command already has an undisposed
        /// entry. A command without a reply gets a fresh result but no handler or watchdog.
        /// Otherwise the handler is inserted at the front by default, and a watchdog is started
        /// when the timeout is positive.
        /// </summary>
        protected internal bool SetupCommandHandler(ReceiverCommand command, out DeviceCommandResult result,
            bool insert = true)
        {
            Tuple<ReceiverCommand, EventHandler<ReceiverReplyArgs>, DeviceCommandResult> commandItem;
            lock (CommandHandlers)
            {
                commandItem = CommandHandlers.FirstOrDefault(h => h.Item1.Equals(command));
            }

            if (commandItem != null && !commandItem.Item3.Disposed)
            {
                Logger.WarnFormatted("Command handler for {0} already exists.  Using existing result", command.CommandId);
                result = commandItem.Item3;

                return false;
            }

            result = new DeviceCommandResult(command.CommandId);

            if (!command.HasReply) return true;

            var commandResult = result;

            // Maps the command's parse outcome onto args.Handled. Handled stops HandleReplyData
            // from offering the data to later handlers or to NMEA parsing. CompleteWithRemainder
            // completes the command but leaves Handled false, so the rest still flows on.
            // RemoveHandler only queues the removal, because this runs inside HandleReplyData's
            // loop.
            EventHandler<ReceiverReplyArgs> handler = (sender, args) =>
            {
                if (args.Handled)
                {
                    Logger.Error("Command handler should not have been invoked, as it was handled previously.");

                    return;
                }

                var parseResult = command.TryParse(args);

                switch (parseResult)
                {
                    case ParseResult.Unhandled:
                    case ParseResult.PartiallyHandled:
                        args.Handled = false;
                        break;

                    case ParseResult.Handled:
                        args.Handled = true;
                        break;

                    case ParseResult.Complete:
                    case ParseResult.CompleteWithRemainder:
                        args.Handled = parseResult == ParseResult.Complete;

                        Logger.DebugFormatted("Completed {0} in {1} ms", command, command.Elapsed.TotalMilliseconds);

                        RemoveHandler(command);
                        commandResult.Complete(false);

                        OnCommandCompleted(command, args, commandResult);

                        break;

                    case ParseResult.Failed:
                        args.Handled = false;

                        var error = string.Format("Command {0} failed parsing data [{1}]", command, args);

                        Logger.WarnFormatted(error);

                        RemoveHandler(command);
                        commandResult.Complete(
                            new ReceiverCommandFailedException(error, command), false);

                        OnCommandCompleted(command, args, commandResult);

                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // The args are narrowed to their unhandled bytes, so later handlers and the NMEA
                // processor see only that remainder.
                if (args.UnhandledData.Count > 0)
                {
                    args.UpdateToUnhandledData();
                    Logger.WarnFormatted("'{0}' unhandled data after being parsed by {1}", args, command);
                }
            };

            AddHandler(command, handler, result, insert);

            if (command.HasReply && command.Timeout > TimeSpan.Zero)
            {
                Logger.DebugFormatted("Starting watchdog for {0}", command.CommandId);
                // The watchdog holds the result's lock for its whole wait, so SendCommand's
                // disposal and this timeout path cannot overlap.
                Task.Run(() =>
                {
                    if (commandResult.IsComplete)
                    {
                        Logger.WarnFormatted("Command '{0}' completed before watchdog could be created",
                            command.CommandId);
                        return;
                    }

                    var offset = GetTimeoutOffset();

                    Logger.DebugFormatted("Waiting on command {0} with timeout {1} + {2} ms", command.CommandId, 
                        command.Timeout, offset.TotalMilliseconds);

                    lock (commandResult)
                    {
                        if (commandResult.Disposed)
                        {
                            Logger.DebugFormatted("Command {0} was already disposed when watchdog was starting",
                                command.CommandId);
                            return;
                        }

                        // The first wait is the command timeout plus the baud offset. The command
                        // then picks an extra grace period from OnTimeout. Only if the result is
                        // still incomplete after that are the same args run through the handlers,
                        // the handler queued for removal, the result failed with a
                        // TimeoutException, and CommandTimeout raised.
                        if (!commandResult.CommandWaitHandle.WaitOne(command.Timeout + offset))
                        {
                            var error = string.Format("Timeout after {0} ms on command key {1}",
                                command.Timeout.TotalMilliseconds, command.CommandId);

                            Logger.Warn(error);

                            var args = new ReceiverReplyArgs(new byte[0], TimeSpan.Zero, Logger);

                            var waitTime = command.OnTimeout(args);

                            if (!commandResult.CommandWaitHandle.WaitOne(waitTime))
                            {
                                // command still did not complete when called.
                                HandleReplyData(args);

                                RemoveHandler(command);
                                commandResult.Complete(new TimeoutException(error), false);

                                RaiseCommandTimeout(command);
                            }
                        }
                        else
                        {
                            Logger.DebugFormatted("Exiting watchdog for {0}", command.CommandId);
                        }
                    }
                });
            }

            return true;
        }

        /// <summary>
        /// The new entry is skipped if an equal command still has an incomplete entry. Inserting at
        /// index 0 gives the newest command the first look at replies.
        /// </summary>
        protected void AddHandler(ReceiverCommand command, EventHandler<ReceiverReplyArgs> handler,
            DeviceCommandResult result, bool insert = true)
        {
            lock (CommandHandlers)
            {
                var commandHandler = CommandHandlers.FirstOrDefault(h => h.Item1.Equals(command));
                if (commandHandler != null && !commandHandler.Item3.IsComplete)
                {
                    Logger.WarnFormatted("The command {0} already has an oustanding handler",
                        command);
                    return;
                }

                var item = new Tuple<ReceiverCommand, EventHandler<ReceiverReplyArgs>, DeviceCommandResult>(command,
                    handler, result);

                if (insert)
                    CommandHandlers.Insert(0, item);
                else
                    CommandHandlers.Add(item);
            }
        }

        /// <summary>
        /// Extra time only for slow serial links, for example 4800 baud during detection after more
        /// than one data event gives 12 s, and 9600 baud outside detection gives 10 s. Anything
        /// above 9600 baud, or a provider that is not serial, gives zero.
        /// </summary>
        protected virtual TimeSpan GetTimeoutOffset()
        {
            if (DataProvider is SerialPortGnssDataProvider provider)
            {
                if (provider.BaudRate <= 4800)
                {
                    if (IsDetecting)
                    {
                        if (TotalDetectionDataReceived > 1)
                            return TimeSpan.FromSeconds(12);

                        return TimeSpan.FromSeconds(4);
                    }

                    return TimeSpan.FromSeconds(25);
                }
                
                if (provider.BaudRate <= 9600)
                {
                    if (IsDetecting)
                    {
                        if (TotalDetectionDataReceived > 1)
                            return TimeSpan.FromSeconds(6);

                        return TimeSpan.FromSeconds(2.5);
                    }

                    return TimeSpan.FromSeconds(10);
                }
            }

            return TimeSpan.Zero;
        }

        /// <summary>
        /// With no handlers pending, raw data goes straight to the NMEA processor, or is only
        /// logged if the processor is disabled, at debug level while detecting. Payloads of 20
        /// bytes or more with no decoded string are logged without their content. The count check
        /// takes no lock, and with handlers present the data is wrapped as reply args.
        /// </summary>
        protected virtual void HandleReplyData(GnssDataReceivedEventArgs e)
        {
            if (CommandHandlers.Count == 0)
            {
                if (!NmeaProcessor.IsEnabled)
                {
                    if (IsDetecting)
                    {
                        if (e.DecodedString != null || e.Data.Length < 20)
                            Logger.DebugFormatted(
                                "Receieved data '{0}' but the NMEA processor is not enabled and no command handlers active",
                                e.AsciiData);
                        else
                            Logger.DebugFormatted(
                                "Receieved data but the NMEA processor is not enabled and no command handlers active",
                                e.AsciiData);
                    }
                    else
                    {
                        Logger.WarnFormatted(
                            "Receieved data '{0}' but the NMEA processor is not enabled and no command handlers active",
                            e.AsciiData);
                    }

                    return;
                }

                NmeaProcessor.ProcessRawNmeaData(e);

                return;
            }

            var args = new ReceiverReplyArgs(e.Data, e.ReceiveTimeElapsed, Logger);

            HandleReplyData(args);
        }

        /// <summary>
        /// Hook run after a reply handler completes or fails a command. It is not called when the
        /// watchdog times a command out.
        /// </summary>
        protected virtual void OnCommandCompleted(ReceiverCommand command, ReceiverReplyArgs args,
            DeviceCommandResult result)
        {
        }

        /// <summary>
        /// Queued removals are purged before and after the loop under the same lock, so the loop
        /// never sees stale entries and never changes the list while enumerating it. Completed
        /// entries found in the loop are queued and skipped. The loop stops at the first handler
        /// that marks the data handled, and anything left unhandled goes to the NMEA processor.
        /// </summary>
        private void HandleReplyData(ReceiverReplyArgs args)
        {
            lock (CommandHandlers)
            {
                // remove any expired handler (that are actually not disposed)
                RemoveExpiredCommandHandlers();

                foreach (var item in CommandHandlers)
                {
                    if (item.Item3.IsComplete)
                    {
                        Logger.WarnFormatted("{0} was completed and should have been removed previously",
                            item.Item1);
                        RemoveHandler(item.Item1);
                        continue;
                    }

                    // process the command based on the reply first.
                    item.Item2(this, args);
                    if (args.Handled) break;
                }

                // remove any expired handler (that are actually not disposed)
                RemoveExpiredCommandHandlers();
            }

            if (!args.Handled)
            {
                if (!NmeaProcessor.IsEnabled)
                {
                    if (IsDetecting)
                        Logger.DebugFormatted(
                            "Receieved data '{0}' but the NMEA processor is not enabled", args);
                    else
                        Logger.WarnFormatted(
                            "Receieved data '{0}' but the NMEA processor is not enabled", args);
                    return;
                }

                // BinaryData here may already be reduced to the unhandled remainder by a handler.
                NmeaProcessor.ProcessRawNmeaData(new GnssDataReceivedEventArgs(args.BinaryData, args.Elapsed));
            }
        }

        #endregion

        #region events

        protected virtual void OnDetectionFailed()
        {
        }

        /// <summary>
        /// The base success path starts NMEA processing. Overrides can return a different result,
        /// which Detect then returns.
        /// </summary>
        protected virtual DetectionResult OnDetectionSuccessful()
        {
            NmeaProcessor.Enable();

            return DetectionResult.Success;
        }

        protected virtual void OnDetectionTimeout()
        {
        }

        /// <summary>
        /// Every sentence the processor reports is re-raised as DataProcessed with this receiver as
        /// sender.
        /// </summary>
        private void OnNmeaDataReceived(object sender, NmeaEventArgs e)
        {
            RaiseDataProcessed(new GnssProcessedDataEventArgs(e));
        }

        private void OnNmeaParseFailed(object sender, NmeaEventArgs e)
        {
            RaiseNmeaParseFailed(e);
        }

        private void OnNmeaProcessorError(object sender, GnssDeviceErrorEventArgs e)
        {
            RaiseError(e);
        }

        private void OnNmeaProcessorPositionReceived(object sender, GnssPositionReceivedEventArgs e)
        {
            RaiseGnssPositionReceived(e);
        }

        protected virtual void RaiseBaudRateChanged(int rate)
        {
            BaudRateChanged?.Invoke(this, rate);
        }

        protected virtual void RaiseCommandTimeout(ReceiverCommand command)
        {
            CommandTimeout?.Invoke(this, command);
        }

        protected void RaiseDataProcessed(NmeaEventArgs e)
        {
            RaiseDataProcessed(new GnssProcessedDataEventArgs(e));
        }

        protected virtual void RaiseDataProcessed(GnssProcessedDataEventArgs e)
        {
            DataProcessed?.Invoke(this, e);
        }

        protected virtual void RaiseError(GnssDeviceErrorEventArgs e)
        {
            Error?.Invoke(this, e);
        }

        protected virtual void RaiseGnssPositionReceived(GnssPositionReceivedEventArgs e)
        {
            GnssPositionReceived?.Invoke(this, e);
        }

        protected virtual void RaiseNmeaParseFailed(NmeaEventArgs e)
        {
            NmeaParseFailed?.Invoke(this, e);
        }

        #endregion

        /// <summary>
        /// Must run with the CommandHandlers lock held; HandleReplyData is its only caller and
        /// calls it inside that lock. An entry queued twice is removed once and logged as already
        /// gone the second time.
        /// </summary>
        private void RemoveExpiredCommandHandlers()
        {
            foreach (var command in _commandHandlersToRemove)
                if (!CommandHandlers.Remove(command))
                    Logger.WarnFormatted("Command handler {0} was removed previously", command.Item1);

            _commandHandlersToRemove.Clear();
        }

        /// <summary>
        /// Only queues the entry, because it is called from reply handlers while HandleReplyData
        /// enumerates the list. The lock is re-entrant on the same thread, so calling it from a
        /// handler does not deadlock.
        /// </summary>
        private void RemoveHandler(ReceiverCommand command)
        {
            lock (CommandHandlers)
            {
                var commandHandler = CommandHandlers.FirstOrDefault(h => h.Item1.Equals(command));
                if (commandHandler == null)
                {
                    Logger.WarnFormatted("Failed to remove command handler for {0} because it did not exist",
                        command);
                    return;
                }

                _commandHandlersToRemove.Add(commandHandler);
            }
        }

        /// <summary>
        /// Unlike RemoveHandler(ReceiverCommand), it does no lookup and takes no lock. The tuple
        /// should be one held in CommandHandlers, or the purge only logs a warning.
        /// </summary>
        protected void RemoveHandler(Tuple<ReceiverCommand, EventHandler<ReceiverReplyArgs>, DeviceCommandResult>
            handler)
        {
            _commandHandlersToRemove.Add(handler);
        }

        /// <summary>
        /// Detect may dispose the event at the same time, so an ObjectDisposedException is logged
        /// rather than thrown.
        /// </summary>
        protected void SignalDetectionResponseReceived()
        {
            var detectDataEvent = _detectDataEvent;
            if (detectDataEvent != null)
                try
                {
                    detectDataEvent.Set();
                }
                catch (ObjectDisposedException ex)
                {
                    Logger.Error(ex.Message, ex);
                }
        }

        /// <summary>
        /// All three subscriptions are removed. DataProvider is cleared only when it is this same
        /// instance, so detaching an old provider leaves a newer one in place.
        /// </summary>
        protected void UnsubscribeDataProvider(IGnssDataProvider dataProvider)
        {
            if (dataProvider == null)
            {
                Logger.Warn("Data provider was null when attempting to unsubscribe");
                return;
            }

            dataProvider.DataReceived -= WhenDataReceived;
            dataProvider.Error -= WhenErrorReceived;
            dataProvider.IsEnabledChanged -= WhenDataProviderEnabledChanges;

            if (DataProvider == dataProvider)
                DataProvider = null;

            TotalDetectionDataReceived = 0;
        }

        /// <summary>
        /// Errors count even outside detection; Detect zeroes the count at start and end. During
        /// detection, the error that pushes the count past the maximum (the fifth with the default
        /// 4) detaches the provider and wakes Detect, and that error is not raised. The resulting
        /// count then yields ErrorOut unless the subclass reports success.
        /// </summary>
        private void WhenErrorReceived(object sender, GnssDeviceErrorEventArgs e)
        {
            ErrorCount++;

            if (IsDetecting && ErrorCount > MaxDetectionErrorCount)
            {
                Logger.Warn("Exceeded maximum detection error count");

                UnsubscribeDataProvider(DataProvider);

                DetectionSuccessful = false;

                SignalDetectionResponseReceived();

                return;
            }

            RaiseError(e);
        }

        #region dispose

        /// <summary>
        /// The processor and the detection event are disposed on both paths, while event
        /// unsubscription and disabling the provider happen only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            NmeaProcessor.Dispose();

            if (disposing)
            {
                NmeaProcessor.Error -= OnNmeaProcessorError;
                NmeaProcessor.NmeaParseFailed -= OnNmeaParseFailed;
                NmeaProcessor.GnssPositionReceived -= OnNmeaProcessorPositionReceived;
                NmeaProcessor.NmeaReceived -= OnNmeaDataReceived;

                if (DataProvider != null)
                {
                    if (DataProvider.IsEnabled) DataProvider.Disable();

                    DataProvider.DataReceived -= WhenDataReceived;
                    DataProvider.Error -= WhenErrorReceived;
                    DataProvider = null;
                }
            }

            if (_detectDataEvent != null)
            {
                _detectDataEvent.Dispose();
                _detectDataEvent = null;
            }
        }

        /// <summary>
        /// Runs only the processor and event cleanup, because other managed objects may already be
        /// finalized.
        /// </summary>
        ~GnssReceiver()
        {
            Dispose(false);
        }

        #endregion
    }
}
