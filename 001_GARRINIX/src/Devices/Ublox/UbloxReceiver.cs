using SELVEREN.Common.Logging;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// Drives the receiver over its UBX binary protocol while its NMEA output goes to the NMEA
    /// processor. It is detected by a MON-VER poll. SendCommand waits for the reply or the
    /// acknowledgement, because the configurations read the reply fields right after sending.
    /// </summary>
    public class UbloxReceiver : GnssReceiver
    {
        public UbloxReceiver(ILogger logger)
            : base(logger, null)
        {
        }

        /// <summary>
        /// Id of the receiver port this link is on, as a port configuration poll reports it. Null
        /// until known, and cleared when a detection starts.
        /// </summary>
        public byte? ActivePortId { get; set; }

        public override string ReceiverName => "Ublox";

        public PollNavigationEngineSettingsCommand RetrieveEngineSettings()
        {
            var command = new PollNavigationEngineSettingsCommand();
            SendCommand(command, true);
            return command;
        }

        public PollGnssSystemConfigurationCommand RetrieveGnssConstellations()
        {
            var command = new PollGnssSystemConfigurationCommand();
            SendCommand(command, true);
            return command;
        }

        public PollSbasCommand RetrieveSbasConfigurations()
        {
            var command = new PollSbasCommand();
            SendCommand(command, true);
            return command;
        }

        /// <summary>
        /// The configuration is written to the receiver's permanent storage only when commands were
        /// sent since OnPreviewSave, so a save with nothing changed does not write to it.
        /// </summary>
        public override void Save(ISettingStore storage)
        {
            base.Save(storage);
            if (SaveCommandsSent > 0)
            {
                var result = SendCommand(new SaveConfigCommand(), true);
                Logger.InfoFormatted("Saved configuration on Ublox receiver with result: {0}", result.CompletedSuccessfully);
            }
            else
            {
                Logger.Info("Save called on Ublox receiver but no commands were sent, so the configuration is not saved to it");
            }
        }

        /// <summary>
        /// Blocks until the command completes, fails or times out, with the same limit as
        /// SendCommand(command, true). The result is left undisposed, so callers can still read
        /// it and wait on it.
        /// </summary>
        public override DeviceCommandResult SendCommand(ReceiverCommand command)
        {
            var result = base.SendCommand(command);
            if (command.HasReply && !result.Disposed && !result.IsComplete)
            {
                if (!result.CommandWaitHandle.WaitOne(
                    (int) (command.Timeout.TotalMilliseconds + 500 + GetTimeoutOffset().TotalMilliseconds)))
                {
                    Logger.ErrorFormatted("Timeout waiting for {0}", command);
                }
            }

            return result;
        }

        protected override bool OnDetectionCompleted()
        {
            if (DetectionSuccessful)
            {
                RegisterConfigurations();
            }

            return DetectionSuccessful;
        }

        protected override void OnDetectionStart(IGnssDataProvider dataProvider)
        {
            // The link may be on another port than before.
            ActivePortId = null;

            var version = new PollRecieverVersionCommand();
            var result = SendCommand(version, true);
            if (result.CompletedSuccessfully)
            {
                DetectionSuccessful = true;
                Logger.InfoFormatted("Detected Ublox receiver: {0} SW {1} HW {2}", version.ReceiverType,
                    version.SoftwareVersion, version.HardwareVersion);
                SignalDetectionResponseReceived();
            }
        }

        protected override bool OnPreviewDataReceived(GnssDataReceivedEventArgs e)
        {
            return false;
        }

        /// <summary>
        /// Registered once; a later detection keeps the configurations it already has.
        /// </summary>
        private void RegisterConfigurations()
        {
            if (Configurations != null && TotalConfigurations > 0)
            {
                return;
            }

            this.RegisterGroup(UbloxConfigurationKeys.NmeaLoggingGroupKey, Resources.NmeaLogging,
                UbloxConfigurationKeys.MainGroup, 0);
            this.RegisterGroup(UbloxConfigurationKeys.AdvancedGroupKey, Resources.AdvancedConfigGroup,
                UbloxConfigurationKeys.MainGroup, 0);

            this.Register(new EnvironmentConfiguration(), UbloxConfigurationKeys.MainGroup);
            this.Register(new UpdateRateConfiguration(), UbloxConfigurationKeys.MainGroup);

            this.Register(new NmeaMessageConfiguration(), UbloxConfigurationKeys.NmeaLoggingGroupKey);
            this.Register(new NmeaTalkerConfiguration(), UbloxConfigurationKeys.NmeaLoggingGroupKey);

            this.Register(new ElevationMaskAngleConfiguration(), UbloxConfigurationKeys.AdvancedGroupKey);
            this.Register(new StaticHoldThresholdConfiguration(), UbloxConfigurationKeys.AdvancedGroupKey);
            this.Register(new SbasConfiguration(), UbloxConfigurationKeys.AdvancedGroupKey);
            this.Register(new SbasUsageConfiguration(), UbloxConfigurationKeys.AdvancedGroupKey);
            this.Register(new ConstellationConfiguration(), UbloxConfigurationKeys.AdvancedGroupKey);
            this.Register(new ResetReceiverConfiguration(), UbloxConfigurationKeys.AdvancedGroupKey);
        }
    }
}
