/*
 * Drives a Hemisphere GNSS receiver on top of the GnssReceiver base. It detects the receiver with
 * a JT command and registers its configuration entries once detection succeeds. It turns binary
 * position messages into GnssPosition events and owns an NTRIP controller that follows the current
 * data provider. The last JSHOW reply and the SBAS mode are cached; the SendCommand overrides
 * expire or clear those caches when other commands go out, so later reads query the receiver
 * again. Binary output is recognised from failed NMEA parses, and disabling the data provider
 * resets that detection and the detection retry counter.
 */
using SELVEREN.Common.Core.IO;
using SELVEREN.Common.Logging;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Geometry;
using GARRINIX.Nmea;
using GARRINIX.Ntrip;
using GARRINIX.Positioning;
using GARRINIX.Properties;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace GARRINIX.Devices.Hemisphere
{
    public class HemisphereReceiver : GnssReceiver, INtripDevice
    {
        /// <summary>
        /// Counts failed detection attempts; while it is 0, OnDetectionStart may retry once. It is
        /// reset after detection completes and when the provider is disabled.
        /// </summary>
        private int _attempt;
        /// <summary>
        /// Once true, RaiseNmeaParseFailed stops looking for binary data and passes every failure
        /// to the base. It is cleared when the provider is disabled.
        /// </summary>
        private bool _binaryHandlerRegistered;
        /// <summary>
        /// Set when a failed chunk ends in "B" or "BI", so that a following chunk starting with
        /// "IN" still counts as a "BIN" marker split across two reads.
        /// </summary>
        private bool _possibleBinaryDataDetected;
        /// <summary>
        /// Null means the mode is unknown and the getter must ask the receiver. Sending any command
        /// other than JWAASPRN through the ReceiverCommand overload resets it to null.
        /// </summary>
        private SBAS? _sbasCorrectionMode;
        /// <summary>
        /// Replaced by the Geode resource name during detection when the reported engine contains
        /// "DF4r".
        /// </summary>
        private string _receiverName = "Hemisphere";

        public HemisphereReceiver(ILogger logger, ISocketProvider socketProvider)
            : base(logger, null)
        {
            // The controller gets this device and the provider current at construction; the
            // handler registered below keeps it pointed at later providers.
            NtripController = new NtripController(this, DataProvider, socketProvider, logger);
            // Only unexpected disconnects lead to a device error; see
            // OnNtripControllerDisconnected.
            NtripController.Disconnected += OnNtripControllerDisconnected;
            TargetUpdateRate = ReceiverUpdateRates.One;
            // Without this, the NTRIP controller would keep using the provider it was built with
            // after NmeaProcessor switches to another one.
            NmeaProcessor.DataProviderChanged += (sender, args) => { NtripController.UpdateDataProvider(DataProvider); };
        }

        /// <summary>
        /// Holds the last successful JSHOW command. It is set here or in OnCommandCompleted and
        /// marked Expired after other commands, so InvalidateConfiguration knows to query again.
        /// </summary>
        public JshowCommand ActiveConfiguration { get; private set; }
        /// <summary>
        /// Holds the last successful JK reply that carried a date code. OnCommandCompleted replaces
        /// it.
        /// </summary>
        public HemisphereSubscriptionCommand ActiveSubscription { get; set; }
        public override string ReceiverName => _receiverName;

        public SBAS SbasCorrectionMode
        {
            get
            {
                // Lazy read: a successful JWAASPRN query fills the cache. A failed query caches
                // nothing, returns SBAS.None and makes the next read try again.
                if (_sbasCorrectionMode == null)
                {
                    var jWaasPrnCommand = HemisphereCommands.JWaasPrn;
                    var result = SendCommand(jWaasPrnCommand, true);
                    if (result.CompletedSuccessfully)
                    {
                        _sbasCorrectionMode = jWaasPrnCommand.Mode;
                    }
                }

                if (_sbasCorrectionMode != null)
                {
                    return _sbasCorrectionMode.Value;
                }

                return SBAS.None;
            }

            set
            {
                // Skips the send only when the value equals a known cached mode. While the cache
                // is null, every assignment sends JWAASPRN.
                if (_sbasCorrectionMode == value)
                {
                    return;
                }

                var jWaasPrnCommand = HemisphereCommands.JWaasPrn;
                jWaasPrnCommand.Mode = value;
                var result = SendCommand(jWaasPrnCommand, true);
                if (result.CompletedSuccessfully)
                {
                    // The cache is updated only on success; after a failure it keeps its previous
                    // value.
                    _sbasCorrectionMode = jWaasPrnCommand.Mode;
                }
            }
        }

        public ReceiverUpdateRates TargetUpdateRate { get; protected internal set; }

        public NtripController NtripController { get; }

        private static HemisphereNavMode ConvertToNavMode(Binary1Message msg)
        {
            // Values above 0xFF cannot be converted to a byte, because Convert.ToByte would throw,
            // so they are treated as no fix.
            if (msg.NavMode > 0xFF)
            {
                return HemisphereNavMode.NoFix;
            }

            var navMode = Convert.ToByte(msg.NavMode);
            // Bit 7 overrides the low bits: 0x86 gives Manual, not RtkFixed.
            if (navMode.IsBitSet(7))
            {
                return HemisphereNavMode.Manual;
            }

            switch (navMode)
            {
                case 1:
                    return HemisphereNavMode.Fix2DNoDiff;
                case 2:
                    return HemisphereNavMode.Fix3DNoDiff;
                case 3:
                    return HemisphereNavMode.Fix2DDiff;
                case 4:
                    return HemisphereNavMode.Fix3DDiff;
                case 5:
                    return HemisphereNavMode.RtkFloat;
                case 6:
                    return HemisphereNavMode.RtkFixed;
                // 0 and every value from 7 to 127 fall through to NoFix.
                default:
                    return HemisphereNavMode.NoFix;
            }
        }

        public override void Disable()
        {
            // The NTRIP stream is closed before the base disables the device.
            if (NtripController.Connected)
            {
                NtripController.Disconnect();
            }

            base.Disable();
        }

        public void HandleBinaryPositionData(Binary1Message msg, TimeSpan elapsed, byte[] messageData)
        {
            var navMode = ConvertToNavMode(msg);
            if (navMode == HemisphereNavMode.NoFix)
            {
                // Without a fix, only a text line with the hexadecimal nav mode is raised, and no
                // position event is raised.
                RaiseDataProcessed(new GnssProcessedDataEventArgs($"BIN1-NO FIX {msg.NavMode:X2}\r\n", messageData));
                return;
            }

            // The current Position object is reused and changed in place, so any field not set
            // below keeps its earlier value.
            var position = Position ?? new GnssPosition();
            position.Latitude = msg.Latitude;
            position.Longitude = msg.Longitude;
            position.SatellitesInFix = msg.NumberOfSatellites;
            position.SeaLevelAltitude = msg.Height;

            // The heading comes from the velocity vector (east, north). If AngleInDegrees is 135,
            // then 90 - 135 = -45, which wraps to 315. An angle of -300 gives 390, which is
            // reduced to 30.
            var line = new CartesianLine(new Point2D(0, 0), new Point2D(msg.VelocityEast, msg.VelocityNorth));
            var angle = 90 - line.AngleInDegrees;
            if (angle < 0)
            {
                angle = 360 + angle;
            }

            if (angle > 360)
            {
                angle -= 360;
            }

            position.TrueHeading = angle;
            // The message age is subtracted so the receive time reflects when the message arrived,
            // not when it was processed.
            position.ReceiveTime = DateTime.UtcNow.Subtract(elapsed);

            // map to NMEA Quality data
            switch (navMode)
            {
                // Manual mode has no case here, so FixType and FixQuality keep whatever values the
                // reused Position already held.
                case HemisphereNavMode.Fix2DNoDiff:
                    position.FixType = FixType.TwoDimensional;
                    position.FixQuality = FixQuality.GPS;
                    break;

                case HemisphereNavMode.Fix3DNoDiff:
                    position.FixType = FixType.ThreeDimensional;
                    position.FixQuality = FixQuality.GPS;
                    break;

                case HemisphereNavMode.Fix2DDiff:
                    position.FixType = FixType.TwoDimensional;
                    position.FixQuality = FixQuality.DGPS;
                    break;

                case HemisphereNavMode.Fix3DDiff:
                    position.FixType = FixType.ThreeDimensional;
                    position.FixQuality = FixQuality.DGPS;
                    break;

                case HemisphereNavMode.RtkFloat:
                    position.FixQuality = FixQuality.RTKFloat;
                    position.FixType = FixType.ThreeDimensional;
                    break;

                case HemisphereNavMode.RtkFixed:
                    position.FixType = FixType.ThreeDimensional;
                    position.FixQuality = FixQuality.RTK;
                    break;
            }

            RaiseDataProcessed(new GnssProcessedDataEventArgs($"BIN1-{position.Latitude:N7}, {position.Longitude:N7}\r\n", messageData));
            RaiseGnssPositionReceived(new GnssPositionReceivedEventArgs(position));
        }

        public JshowCommand InvalidateConfiguration()
        {
            // Despite its name, this returns the cached JSHOW while it is still valid and queries
            // again only when it is missing or expired.
            if (ActiveConfiguration == null || ActiveConfiguration.Expired)
            {
                var jshow = HemisphereCommands.Jshow;
                var results = SendCommand(jshow, true);
                // The new reply is kept only when it has a response and completed successfully.
                // Otherwise the old ActiveConfiguration stays, and the failed command is still
                // returned.
                if (jshow.Response != null && results.CompletedSuccessfully)
                {
                    ActiveConfiguration = jshow;
                }
                else
                {
                    Logger.Warn("Failed to invalidate JSHOW command to refresh configurations");
                }

                return jshow;
            }

            return ActiveConfiguration;
        }

        public void OnUnhandledBinaryDataReceived(BinaryMessageHeader header, byte[] data)
        {
            // Writes the payload as hexadecimal without separators: bytes 0x0A, 0xFF become "0AFF"
            // after the "BIN" + ID + "-" prefix.
            RaiseDataProcessed(new GnssProcessedDataEventArgs($"BIN{header.ID}-{BitConverter.ToString(data).Replace("-", string.Empty)}\r\n", data));
        }

        public override void Save(ISettingStore storage)
        {
            base.Save(storage);
            // JSAVE is sent only when the base reports that at least one save command went out
            // during its Save.
            if (SaveCommandsSent > 0)
            {
                var jSave = HemisphereCommands.JSave;
                var result = SendCommand(jSave, true);
                Logger.InfoFormatted("Saved complete on Hemisphere Receiver with result:{0}", result.CompletedSuccessfully);
            }
            else
            {
                Logger.Info("Save called on hemisphere but no commands were sent so JSave command will not be sent.");
            }
        }

        public override DeviceCommandResult SendCommand(ReceiverCommand command)
        {
            var result = base.SendCommand(command);

            // Any command except JSHOW may change receiver state, so the cached JSHOW is marked
            // stale for InvalidateConfiguration.
            if (ActiveConfiguration != null && command.CommandId != "JSHOW")
            {
                // in case the command changed the state don't use the previous Jshow command
                ActiveConfiguration.Expired = true;
            }

            // The SBAS cache survives only JWAASPRN commands; any other command forces the next
            // SbasCorrectionMode read to query the receiver.
            if (_sbasCorrectionMode != null && command.CommandId != "JWAASPRN")
            {
                _sbasCorrectionMode = null;
            }

            return result;
        }

        /// <summary>
        /// A raw string cannot be identified, so the cached JSHOW is always expired here. The SBAS
        /// cache is left untouched.
        /// </summary>
        public override void SendCommand(string command)
        {
            base.SendCommand(command);

            if (ActiveConfiguration != null)
            {
                ActiveConfiguration.Expired = true;
            }
        }

        public void UpdateBaudRate(BaudRate newRate)
        {
            // The JBAUD command expects no reply. The local link is then disabled and
            // unsubscribed, because the receiver is assumed to switch rates.
            SendCommand(HemisphereCommands.JBaud.AtRate(newRate), true);
            Disable();
            if (DataProvider != null)
            {
                UnsubscribeDataProvider(DataProvider);
            }

            // Blocks the calling thread for 200 ms before telling listeners to reopen the link at
            // the new rate.
            Task.Delay(200).Wait();
            RaiseBaudRateChanged((int)newRate);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Any open NTRIP stream is closed after the base has disposed.
            if (NtripController != null && NtripController.Connected)
            {
                NtripController.Disconnect();
            }
        }

        protected override TimeSpan GetTimeoutOffset()
        {
            // Adds time to command timeouts on slow serial links. With NTRIP connected it is 10 s
            // at any rate. At 4800 baud or less it is 12 s or 4 s while detecting, depending on
            // whether more than one unit of data has arrived, and 25 s otherwise. At 9600 or less
            // it is 6 s, 2.5 s or 10 s. Faster or non-serial links get zero. Example: 9600 baud,
            // detecting, nothing received gives 2.5 s.
            if (DataProvider is SerialPortGnssDataProvider provider)
            {
                // Checked before the baud rate, so even fast serial links get 10 s while NTRIP is
                // connected.
                if (NtripController is { Connected: true })
                {
                    return TimeSpan.FromSeconds(10);
                }

                if (provider.BaudRate <= 4800)
                {
                    if (IsDetecting)
                    {
                        if (TotalDetectionDataReceived > 1)
                        {
                            return TimeSpan.FromSeconds(12);
                        }

                        return TimeSpan.FromSeconds(4);
                    }

                    return TimeSpan.FromSeconds(25);
                }

                if (provider.BaudRate <= 9600)
                {
                    if (IsDetecting)
                    {
                        if (TotalDetectionDataReceived > 1)
                        {
                            return TimeSpan.FromSeconds(6);
                        }

                        return TimeSpan.FromSeconds(2.5);
                    }

                    return TimeSpan.FromSeconds(10);
                }
            }

            return TimeSpan.Zero;
        }

        protected override void OnCommandCompleted(ReceiverCommand command, ReceiverReplyArgs args, DeviceCommandResult result)
        {
            base.OnCommandCompleted(command, args, result);
            if (command.CommandId == "JSHOW" && result.CompletedSuccessfully)
            {
                // Assumes any command whose ID is "JSHOW" is a JshowCommand.
                ActiveConfiguration = (JshowCommand)command;
            }

            if (command.CommandId == HemisphereSubscriptionCommand.ID && result.CompletedSuccessfully)
            {
                var subCmd = (HemisphereSubscriptionCommand)command;
                if (subCmd.DateCode != null)
                {
                    // Logs the subscription only when the date code is new or has changed, so
                    // repeated JK replies do not flood the log.
                    if (ActiveSubscription == null || (ActiveSubscription.DateCode != subCmd.DateCode))
                    {
                        Logger.InfoFormatted("Hemisphere subscription info: {0} {1} {2} {3}", subCmd.DateCode, subCmd.SubscriptionCode, subCmd.DowngradeCode, subCmd.GetFeatureSubscriptions());
                    }

                    ActiveSubscription = subCmd;
                }
            }
        }

        protected override bool OnDetectionCompleted()
        {
            // Configurations are registered first; the JK reply is then handled in
            // OnCommandCompleted, which fills ActiveSubscription.
            if (DetectionSuccessful)
            {
                RegisterConfigurations();
                SendCommand(HemisphereCommands.JkCommand);
            }

            // Reset on both success and failure so the next detection run may retry again.
            _attempt = 0;
            return DetectionSuccessful;
        }

        protected override void OnDetectionStart(IGnssDataProvider dataProvider)
        {
            var jTCmd = HemisphereCommands.JtCommand;
            // A short 250 ms timeout keeps detection quick; GetTimeoutOffset may extend the
            // effective wait on slow serial links.
            jTCmd.Timeout = TimeSpan.FromMilliseconds(250);
            var result = SendCommand(jTCmd, true);
            if (result.CompletedSuccessfully)
            {
                DetectionSuccessful = true;

                if (jTCmd.GpsEngine != null && jTCmd.GpsEngine.Contains("DF4r"))
                {
                    _receiverName = Resources.GeodeReceiverName;
                }

                Logger.InfoFormatted("Detected hemisphere receiver: {0}:{1}", jTCmd.GpsEngine, jTCmd.GpsMode);
                SignalDetectionResponseReceived();
            }
            else
            {
                // Only one retry is made, by calling this method again; a second failure ends
                // silently because _attempt is already 1.
                if (_attempt == 0)
                {
                    _attempt++;
                    // On a slow serial link (non-zero offset) that has delivered no data at all,
                    // the retry is skipped.
                    if (dataProvider is SerialPortGnssDataProvider && TotalDetectionDataReceived == 0 && GetTimeoutOffset() > TimeSpan.Zero)
                    {
                        //try avoiding a needless wait of another 2 seconds
                        Logger.Warn("No data was received on the serial port so a 2nd attempt will be skipped to speed up detection");
                        return;
                    }

                    Logger.Warn("First attempt failed in detecting hemisphere data");
                    OnDetectionStart(dataProvider);
                }
            }
        }

        protected override bool OnPreviewDataReceived(GnssDataReceivedEventArgs e)
        {
            return false;
        }

        protected override void RaiseNmeaParseFailed(NmeaEventArgs args)
        {
            // Failed parses are inspected only until binary output has been recognised; after that
            // every failure goes straight to the base.
            if (!_binaryHandlerRegistered)
            {
                if (args.RawData != null || (args.NmeaStrings != null && args.NmeaStrings.Count > 0))
                {
                    var data = (string)null;
                    if (args.NmeaStrings != null)
                    {
                        data = args.NmeaStrings.FirstOrDefault();
                    }

                    // The first NMEA string is used if it contains "BIN". Otherwise the raw bytes
                    // are decoded as UTF-8, and with no raw bytes the failure is passed on
                    // unchanged.
                    if (data == null || !data.Contains("BIN"))
                    {
                        if (args.RawData == null)
                        {
                            base.RaiseNmeaParseFailed(args);
                            return;
                        }

                        data = Encoding.UTF8.GetString(args.RawData, 0, args.RawData.Length);
                    }

                    // Matches "BIN" anywhere in the chunk, or a chunk starting with "IN" right
                    // after one ended with "B", such as "...B" followed by "IN1...".
                    if (data.Contains("BIN") || (_possibleBinaryDataDetected && data.StartsWith("IN")))
                    {
                        Logger.InfoFormatted("Detected binary data, adding binary data handler");
                        _binaryHandlerRegistered = true;
                        // To trigger the receiver to use binary data, set an empty handler, then any other commands sent after will use binary
                        var command = new JBinCommand(HemisphereBinaryMessages.Handler, ReceiverUpdateRates.Zero);
                        SendCommand(command);
                        // The chunk already received is fed to the new command. The method then
                        // returns without calling the base, so this chunk is not reported as a
                        // parse failure.
                        command.TryParse(new ReceiverReplyArgs($"{data.TrimEnd()}\r\n", TimeSpan.Zero, Logger));
                        return;
                    }

                    // A trailing "B" or "BI" may be the start of a marker split across reads; the
                    // flag is checked against the next chunk.
                    if (data.EndsWith("B") || data.EndsWith("BI"))
                    {
                        _possibleBinaryDataDetected = true;
                    }
                    else
                    {
                        Logger.DebugFormatted("binary data not detected in: {0}", data);
                        _possibleBinaryDataDetected = false;
                    }
                }
            }

            base.RaiseNmeaParseFailed(args);
        }

        protected override void WhenDataProviderEnabledChanges(object sender, bool e)
        {
            base.WhenDataProviderEnabledChanges(sender, e);
            // When the provider is disabled, binary detection and the retry counter are cleared,
            // so the next connection starts detection again.
            if (!e)
            {
                _possibleBinaryDataDetected = false;
                _binaryHandlerRegistered = false;
                _attempt = 0;
            }
        }

        /// <summary>
        /// Counts JBin handlers while holding the CommandHandlers lock. When more than one exists
        /// and the given command's handler is found by ==, its result is completed with true and
        /// the handler is removed, and the method returns true. With two JBin handlers, one of them
        /// the given command, the outcome is removal and true. With one handler, or no match, it
        /// returns false; the no-match case also logs an error.
        /// </summary>
        internal bool RemoveHandlerIfMultipleExist(JBinCommand jBinCommand)
        {
            // occasionally weirdness occurs causing HMS to send data for some reason so we'll limit the binary command to receiving 1 time.
            var count = 0;
            Tuple<ReceiverCommand, EventHandler<ReceiverReplyArgs>, DeviceCommandResult> myHandler = null;

            lock (CommandHandlers)
            {
                foreach (var handler in CommandHandlers)
                {
                    if (handler.Item1 is JBinCommand)
                    {
                        count++;
                    }

                    if (handler.Item1 == jBinCommand)
                    {
                        myHandler = handler;
                    }
                }

                if (count > 1)
                {
                    if (myHandler != null)
                    {
                        myHandler.Item3.Complete(true);
                        RemoveHandler(myHandler);
                        return true;
                    }

                    Logger.ErrorFormatted("Multiple binary handlers ({0}) exist but failed to find one matching {1}", count, jBinCommand);
                }
            }
 
            return false;
        }

        private void OnNtripControllerDisconnected(object sender, NtripStreamDisconnectedEventArgs ntripStreamDisconnectedEventArgs)
        {
            // Expected disconnects are ignored; only unexpected ones are logged and raised as a
            // device error.
            if (ntripStreamDisconnectedEventArgs.Unexpected)
            {
                Logger.Warn("Receiver lost NTRIP connection unexpectedly");
                RaiseError(new GnssDeviceErrorEventArgs(new Exception(Resources.LostNtripConnectionError), false));
            }
        }

        private void RegisterConfigurations()
        {
            var isInitial = false;
            // The full set of groups and standard entries is registered only when no
            // configurations exist yet; isInitial then also adds the reset entry and the NTRIP
            // entries at the end.
            if (Configurations == null || TotalConfigurations == 0)
            {
                isInitial = true;
                // Register configurations
                this.RegisterGroup(HemisphereConfigurationGroups.NmeaGroup, Resources.NmeaLogging, HemisphereConfigurationGroups.MainGroup, 0);
                this.RegisterGroup(HemisphereConfigurationGroups.Advanced, Resources.AdvancedConfigGroup, HemisphereConfigurationGroups.MainGroup, 0);
                // environment values are static and get rarely referenced
                this.Register(new EnvironmentConfiguration(), HemisphereConfigurationGroups.MainGroup);

                // Register standard configurations
                this.Register(new NmeaStringsConfiguration(), HemisphereConfigurationGroups.NmeaGroup);
                this.Register(new NmeaTalkerConfiguration(), HemisphereConfigurationGroups.NmeaGroup);
                this.Register(new NmeaPrecisionConfiguration(), HemisphereConfigurationGroups.NmeaGroup);
                this.Register(new UpdateRateConfiguration(), HemisphereConfigurationGroups.MainGroup);
                this.Register(new MaskAngleConfiguration(), HemisphereConfigurationGroups.Advanced);
                this.Register(new SbasConfiguration(), HemisphereConfigurationGroups.Advanced);
                this.Register(new ModeConfiguration(), HemisphereConfigurationGroups.Advanced);
                // this config will configure the receiver to use binary messages instead of NMEA messages
                this.Register(new BinaryMessagesConfiguration(), HemisphereConfigurationGroups.NmeaGroup);
            }

            var provider = DataProvider as SerialPortGnssDataProvider;
            // Baud rate over BlueTooth isn't possible
            if (provider == null || !provider.IsBlueTooth)
            {
                // don't re-register the baud rate configuration because we don't want it appearing after the reset button
                if (!HasConfiguration(HemisphereConfigurations.BaudRate))
                {
                    this.Register(new BuadRateConfiguration(), HemisphereConfigurationGroups.Advanced);
                }
            }
            else
            {
                Logger.Debug("Not registering baud rate because the connection is via bluetooth");
            }

            if (isInitial)
            {
                this.Register(new ResetReceiverConfiguration(), HemisphereConfigurationGroups.Advanced);
                NtripController.RegisterReceiverConfigurations(this);
            }
        }
    }
}
