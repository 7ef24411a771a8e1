using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// Used to reset the receiver, applying defaults from devices database
    /// </summary>
    public class ResetReceiverConfiguration : ReceiverConfiguration
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ResetReceiverConfiguration() : base(UbloxConfigurationKeys.ResetReceiver)
        {
            DisplayName = Resources.FactoryReset;
            Description = Resources.FactoryResetDescription;

            Parameters.Add(new ButtonConfigurationParameter(
                this, 
                Resources.ResetReceiver, 
                ButtonConfigurationParameter.New(OnFactoryReset, Resources.RestoreDefaults),
                ButtonConfigurationParameter.New(OnCancel, Resources.Cancel))
            {
                ConfirmMessageCaption = Resources.FactoryReset,
                ConfirmMessageText = Resources.Reset_Receiver_Prompt
            });
        }

        /// <summary>
        /// Resets the receiver by sending a series of commands
        /// </summary>
        /// <param name="receiver">Receiver to reset</param>
        public static void ConfigureDefaults(UbloxReceiver receiver)
        {
            PollRecieverVersionCommand ver = new PollRecieverVersionCommand();
            DeviceCommandResult result = receiver.SendCommand(ver);
            // This blocks until the version reply or timeout; a failed poll falls back to the M8N
            // defaults.
            result.CommandWaitHandle.WaitOne();

            UbloxReceiverType type = result.CompletedSuccessfully ? ver.ReceiverType : UbloxReceiverType.Unknown;

            switch (type)
            {
                case UbloxReceiverType.M8N:
                    ConfigureDefaultM8N(receiver);
                    break;
                case UbloxReceiverType.M8T:
                    ConfigureDefaultM8T(receiver);
                    break;
                default:
                    ConfigureDefaultM8N(receiver);
                    break;
            }
        }

        /// <summary>
        /// Resets the receiver to the default settings suitable for Ublox M8N receiver
        /// </summary>
        /// <param name="receiver">Receiver to reset</param>
        private static void ConfigureDefaultM8N(UbloxReceiver receiver)
        {
            ConfigureM8Common(receiver);

            // The first argument is passed straight through, followed by one block per GNSS ID in
            // order: ID, reserved channels, maximum channels, enable flag and signal mask, as in
            // GnssSystemConfigBlock.
            receiver.SendCommand(new GnssSystemConfigurationCommand(
                                     32,
                                     new GnssSystemConfigBlock(0, 8, 16, true, 1),
                                     new GnssSystemConfigBlock(1, 1, 3, true, 1),
                                     new GnssSystemConfigBlock(3, 8, 16, false, 1),
                                     new GnssSystemConfigBlock(5, 0, 3, true, 1),
                                     new GnssSystemConfigBlock(6, 8, 14, true, 1)),
                true);
        }

        /// <summary>
        /// Resets the receiver to the default settings suitable for Ublox M8T receiver
        /// </summary>
        /// <param name="receiver">Receiver to reset</param>
        private static void ConfigureDefaultM8T(UbloxReceiver receiver)
        {
            ConfigureM8Common(receiver);

            // This matches the M8N set, plus a disabled block for ID 4, and ID 5 is sent with mask
            // 5 instead of 1.
            receiver.SendCommand(new GnssSystemConfigurationCommand(
                                     32,
                                     new GnssSystemConfigBlock(0, 8, 16, true, 1),
                                     new GnssSystemConfigBlock(1, 1, 3, true, 1),
                                     new GnssSystemConfigBlock(3, 8, 16, false, 1),
                                     new GnssSystemConfigBlock(4, 0, 8, false, 3),
                                     new GnssSystemConfigBlock(5, 0, 3, true, 5),
                                     new GnssSystemConfigBlock(6, 8, 14, true, 1)),
                                     true);
        }

        /// <summary>
        /// Applies the default settings common to all Ublox M8 receivers
        /// </summary>
        /// <param name="receiver">Receiver to reset</param>
        private static void ConfigureM8Common(UbloxReceiver receiver)
        {
            // set default NMEA rates for all messages supported
            SetDefaultNmeaRates(receiver);
            SetDefaultNavigationEngineSettings(receiver);
            
            // set UART1 baud rate to 115200
            // set NMEA protocol (0) as the only input protocol for UART1
            receiver.SendCommand(new SetPortConfigCommand(UbloxPortId.UART_1, (short)UbloxTxReadyConfig.Disabled, null, 115200, InProtoMask.InNmea, OutPortProtoMask.OutUbx | OutPortProtoMask.OutNmea), true);

            // save config data to flash sections (CFG, IO, MSG)
            // this will ensure that our settings now take precendence when the receiver is power cycled
            receiver.SendCommand(new SaveConfigCommand(), true);
        }
        
        /// <summary>
        /// Sets the defaults for the navigation engine
        /// </summary>
        /// <param name="receiver">Receiver that will be configured</param>
        private static void SetDefaultNavigationEngineSettings(UbloxReceiver receiver)
        {
            const UbloxUtcStandard utcStandard = UbloxUtcStandard.Unspecified;
            const PositionFixingMode fixMode = PositionFixingMode.Auto2D3D;

            // The arguments are positional and rely on the NavigationEngineSettingsCommand
            // parameter order, so any reordering there silently changes these values.
            receiver.SendCommand(new NavigationEngineSettingsCommand(
                                     UbloxPlatform.Pedestrian,
                                     fixMode,
                                     0,
                                     10000,
                                     5,
                                     250,
                                     250,
                                     100,
                                     300,
                                     20,
                                     60,
                                     0,
                                     0,
                                     1,
                                     utcStandard),
                                     true);
        }

        /// <summary>
        /// Sets the default values for the Ublox NMEA message rates. All values are set to 1Hz output
        /// </summary>
        /// <param name="receiver">Ublox receiver</param>
        private static void SetDefaultNmeaRates(UbloxReceiver receiver)
        {
            receiver.SendCommand(new SetMessageRateCommand(UbloxNmeaMessages.Gga, 1), true);
            receiver.SendCommand(new SetMessageRateCommand(UbloxNmeaMessages.Gll, 1), true);
            receiver.SendCommand(new SetMessageRateCommand(UbloxNmeaMessages.Gsa, 1), true);
            receiver.SendCommand(new SetMessageRateCommand(UbloxNmeaMessages.Gsv, 1), true);
            receiver.SendCommand(new SetMessageRateCommand(UbloxNmeaMessages.Rmc, 1), true);
            receiver.SendCommand(new SetMessageRateCommand(UbloxNmeaMessages.Vtg, 1), true);
            receiver.SendCommand(new SetMessageRateCommand(UbloxNmeaMessages.Gst, 1), true);
            receiver.SendCommand(new SetMessageRateCommand(UbloxNmeaMessages.Zda, 1), true);
            receiver.SendCommand(new SetMessageRateCommand(UbloxNmeaMessages.Gns, 1), true);
        }

        /// <inheritdoc />
        public override void Refresh(IGnssReceiver receiver)
        {
        }

        /// <inheritdoc />
        public override void Save(IGnssReceiver receiver)
        {
        }

        /// <summary>
        /// Called when cancel button was clicked
        /// </summary>
        /// <param name="receiver">receiver handle</param>
        private void OnCancel(IGnssReceiver receiver)
        {
        }


        /// <summary>
        /// Called when factory reset button was clicked
        /// </summary>
        /// <param name="receiver">receiver handle</param>
        private void OnFactoryReset(IGnssReceiver receiver)
        {
            // Defaults are cleared and reloaded first so the settings that follow start from the
            // receiver's own defaults.
            receiver.SendCommand(new ResetDefaultsCommand(), true);
            ConfigureDefaults((UbloxReceiver) receiver);
        }
    }
}
