/*
 * Provides a factory-reset configuration made of one button parameter with soft-reset, hard-reset
 * and cancel actions, plus a confirmation caption and text. Each reset action first sends a reset
 * command (the hard form for a hard reset) and then calls ConfigureDefaults. ConfigureDefaults
 * sends a fixed sequence: GLONASS-related and GSV output when the subscription allows it, baud
 * rates for ports other than the connected one, standard NMEA sentences on three ports, the
 * open-sky environment, automatic SBAS, default signals, and finally a save command. Refresh and
 * Save do nothing, because all the work happens in the button actions.
 */
using System.Collections.Generic;
using System.Linq;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
    public class ResetReceiverConfiguration : ReceiverConfiguration
    {
        public ResetReceiverConfiguration()
            : base(HemisphereConfigurations.ResetReceiver)
        {
            DisplayName = Resources.FactoryReset;
            Description = Resources.FactoryResetDescription;

            // The soft reset is passed as the leading action and the hard reset and cancel through
            // the array, so Actions holds them in the order soft, hard, cancel.
            this.Parameters.Add(new ButtonConfigurationParameter(this, Resources.ResetReceiver,
                ButtonConfigurationParameter.New(OnSoftReset, Resources.SoftReset),
                new ButtonConfigurationParameter.ButtonAction[]
            {
                   ButtonConfigurationParameter.New(OnHardReset, Resources.HardReset),
                   ButtonConfigurationParameter.New(OnCancel, Resources.Cancel),
            })
            {
                ConfirmMessageCaption = Resources.FactoryReset,
                ConfirmMessageText = Resources.FactoryResetWarning
            });
        }

        public static void ConfigureDefaultBaudrate(IGnssReceiver receiver, JshowCommand config)
        {
            // Baud rates are only adjusted when a configuration response was read. With a null
            // config or response, both ports are left as they are.
            if (config != null && (config.Response != null))
            {
                // This is the name of the port this connection uses. UpdateBaudRate skips it so
                // the link in use is not reconfigured.
                var portName = config.GetThisPortName();

                // PORTA is set to 115200 and PORTB to 19200. PORTU is not handled here.
                UpdateBaudRate(receiver, config, portName, "PORTA", BaudRate.B115200);
                UpdateBaudRate(receiver, config, portName, "PORTB", BaudRate.B19200);
            }
        }

        public static void ConfigureDefaults(HemisphereReceiver receiver)
        {
            receiver.Logger.Info("Setting receiver to defaults");
            var ports = new[] { "PORTA", "PORTB", "PORTU" };
            // This block runs when there is no subscription, when the subscription code is empty,
            // or when the subscription includes the GLONASS feature.
            if (receiver.ActiveSubscription == null || string.IsNullOrEmpty(receiver.ActiveSubscription.SubscriptionCode) || receiver.ActiveSubscription.GetFeatureSubscriptions().HasFlag(SubscriptionFeatures.Glonass))
            {
                var ggaCommand = new JNmeaGgaGlonassCommand(true);

                receiver.SendCommand(ggaCommand, true);

                var constellations = new[] { "GL", "GB", "GA" };

                // Three constellations times three ports gives nine GSV commands, each bound to
                // one port through ForPort.
                foreach (var constellation in constellations)
                {
                    foreach (var port in ports)
                    {
                        var gsvCommand = new JascCommand(constellation, "GSV");
                        gsvCommand.ForPort(port);

                        receiver.SendCommand(gsvCommand, true);
                    }
                }

                var e1bcCommand = JSignalCommand.WithInclude(JSignalCommand.JSignals.E1Bc);

                receiver.SendCommand(e1bcCommand, true);
            }

            // The configuration is re-read after the commands above, so the baud comparison sees
            // the receiver's current state. A null result is handled inside
            // ConfigureDefaultBaudrate.
            var config = receiver.InvalidateConfiguration();
            ConfigureDefaultBaudrate(receiver, config);

            var enabledNmeaSentences = new List<HemisphereNmeaSentences>
            {
                HemisphereNmeaSentences.Gga,
                HemisphereNmeaSentences.Gsa,
                HemisphereNmeaSentences.Gsv,
                HemisphereNmeaSentences.Rmc,
                HemisphereNmeaSentences.Rre,
                HemisphereNmeaSentences.Vtg,
                HemisphereNmeaSentences.Gst,
                HemisphereNmeaSentences.Gns,
            };

            // Eight sentences times three ports gives 24 output commands.
            foreach (var sentence in enabledNmeaSentences)
            {
                foreach (var port in ports)
                {
                    var sentenceCommand = new JascCommand(sentence);
                    sentenceCommand.ForPort(port);

                    receiver.SendCommand(sentenceCommand, true);
                }
            }

            EnvironmentConfiguration.ConfigureEnvironment(receiver, ReceiverEnvironment.OpenSky);

            // SbasCorrectionMode is only assigned when it is not already Auto.
            if (receiver.SbasCorrectionMode != SBAS.Auto)
            {
                receiver.SbasCorrectionMode = SBAS.Auto;
            }

            // default(...) gives the enum's zero value.
            var defaultSignals = JSignalCommand.WithInclude(default(JSignalCommand.JSignals));
            receiver.SendCommand(defaultSignals, true);
            // save after receiver reset command
            receiver.Logger.Info("Saving receiver defaults after reset");
            // JSave comes last so that every setting sent above is included in the saved state.
            receiver.SendCommand(HemisphereCommands.JSave, true);
        }

        /// <summary>
        /// The connected port is skipped and only logged. For any other port, the first Baud entry
        /// whose last field is the target port or "OTHER" supplies the current rate from its first
        /// field. The desired text is the enum name with "B" removed, for example B115200 becomes
        /// "115200". A command is sent when the trimmed current rate differs; if no entry matched,
        /// the null current rate also counts as different.
        /// </summary>
        private static void UpdateBaudRate(IGnssReceiver receiver, JshowCommand config, string portName, string targetPortName, BaudRate targetBaudRate)
        {
            if (portName != targetPortName)
            {
                var baudConfigurations = config.Response[JshowCommand.JshowType.Baud];
                var targetPortBaudRate = baudConfigurations
                    .Where(baudConfiguration => baudConfiguration.Data.Last() == targetPortName || baudConfiguration.Data.Last() == "OTHER")
                    .Select(baudConfiguration => baudConfiguration.Data[0])
                    .FirstOrDefault();
                var currentDesiredBaud = targetBaudRate.ToString().Replace("B", string.Empty);
                if (targetPortBaudRate?.Trim() != currentDesiredBaud)
                {
                    var baudConfig = new JBaudCommand();
                    baudConfig.AtRate(targetBaudRate).ForPort(targetPortName);

                    // The format arguments are in a different order from the placeholders: {1} is
                    // the port, {0} the current rate and {2} the desired rate.
                    receiver.Logger.WarnFormatted("{1} baud rate is set to {0}.  Setting back to default of {2}", targetPortBaudRate, targetPortName, currentDesiredBaud);
                    receiver.SendCommand(baudConfig, true);
                }
            }
            else
            {
                receiver.Logger.InfoFormatted("Current port {0} cannot change baud rate while it is currently connected", portName);
            }
        }

        public override void Refresh(IGnssReceiver receiver)
        {
            // do nothing
        }

        public override void Save(IGnssReceiver receiver)
        {
        }

        /// <summary>
        /// Choosing Cancel sends nothing to the receiver.
        /// </summary>
        private void OnCancel(IGnssReceiver receiver)
        {
        }

        /// <summary>
        /// The cast throws InvalidCastException for a receiver that is not a HemisphereReceiver,
        /// and it happens after the reset command has already been sent.
        /// </summary>
        private void OnHardReset(IGnssReceiver receiver)
        {
            receiver.SendCommand(HemisphereCommands.JReset.AsHardReset(), true);
            ConfigureDefaults((HemisphereReceiver)receiver);
        }

        /// <summary>
        /// This is the same sequence as OnHardReset, but with the plain reset command.
        /// </summary>
        private void OnSoftReset(IGnssReceiver receiver)
        {
            receiver.SendCommand(HemisphereCommands.JReset, true);
            ConfigureDefaults((HemisphereReceiver)receiver);
        }
    }
}
