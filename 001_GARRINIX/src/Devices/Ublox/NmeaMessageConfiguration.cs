/*
 * Builds one checkbox parameter for each NMEA message type and also keeps the parameters in a
 * dictionary keyed by message. Refresh polls each message's per-port send rates and checks the box
 * when the rate on the active port is above zero. If the active port is unknown, Refresh first
 * polls the port configuration. Save sends a rate of 1 or 0 for each message and stops at the
 * first command that fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// Provides configuration for NMEA messages based on interface
    /// </summary>
    internal class NmeaMessageConfiguration : ReceiverConfiguration
    {
        #region Fields

        /// <summary>
        /// Keying by message type lets Refresh poll each message through its key and update the
        /// matching parameter; the same parameter objects are also in Parameters.
        /// </summary>
        private readonly Dictionary<UbloxNmeaMessages, UbloxNmeaMessageParameter> _parameters = new Dictionary<UbloxNmeaMessages, UbloxNmeaMessageParameter>();

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes an instance of the class.
        /// </summary>
        public NmeaMessageConfiguration() : base(UbloxConfigurationKeys.NmeaMessages)
        {
            DisplayName = Resources.NMEAMessages;
            Description = Resources.NMEAMessagesDescription + Resources.SensorDriverNmeaMessagesNote;

            // Adds one checkbox for each NMEA message type except VLW and the range from Gpq to
            // Gbq, which depends on the enum's order.
            var allNmeaMessageTypes = ((UbloxNmeaMessages[])Enum.GetValues(typeof(UbloxNmeaMessages))).Cast<UbloxNmeaMessages>();
            foreach (var nmeaMessageType in allNmeaMessageTypes)
            {
                // We will pass on proprietary messages
                if (nmeaMessageType == UbloxNmeaMessages.Vlw
                    || (nmeaMessageType >= UbloxNmeaMessages.Gpq && nmeaMessageType <= UbloxNmeaMessages.Gbq)
                    )
                    continue;

                var parameter = new UbloxNmeaMessageParameter(this, nmeaMessageType);
                // Add throws ArgumentException if two enum names share a value, because GetValues
                // then returns that value twice.
                _parameters.Add(nmeaMessageType, parameter);
                Parameters.Add(parameter);
            }
        }

        #endregion

        #region Overrides of ReceiverConfiguration

        public override void Refresh(IGnssReceiver receiver)
        {
            var ublox = (UbloxReceiver)receiver;
            if (ublox.ActivePortId == null)
            {
                receiver.Logger.Warn("Active port ID could not be determined.  Re-requesting");
                var pollPortCommand = new PollPortConfigCommand();
                ublox.SendCommand(pollPortCommand);
                // The polled PortID is stored even when it is null; in that case the lookup below
                // falls back to index 3.
                ublox.ActivePortId = pollPortCommand.PortID;
            }


            foreach (var param in _parameters)
            {

                var pollCommand = new PollMessageConfigCommand(param.Key);
                ublox.SendCommand(pollCommand);
                // When the poll returns no rates, the checkbox keeps its earlier state.
                if (pollCommand.PortSendRates != null)
                {
                    var rates = pollCommand.PortSendRates;
                    if (rates[ublox.ActivePortId ?? 3] > 0)
                    {
                        param.Value.IsChecked = true;
                    }
                    else
                    {
                        param.Value.IsChecked = false;
                    }
                }
            }
        }

        public override void Save(IGnssReceiver receiver)
        {
            foreach (var param in _parameters.Values)
            {
                // A checked box sends a rate of 1 and an unchecked box sends 0.
                var command = new SetMessageRateCommand(param.Message, (byte)(param.IsChecked ? 1:0));
                var result = receiver.SendCommand(command);
                receiver.Logger.InfoFormatted("Setting {0} message enabled: {1}", param.Message, param.IsChecked);
                // The first failed command throws, so messages later in the loop are not sent,
                // while earlier ones have already gone out.
                if (!result.CompletedSuccessfully)
                {
                    throw new Configurations.ConfigurationWarningException(
                        string.Format(Resources.FailedToSaveUpdateRate, param.DisplayName),
                        string.Format(Resources.FailedToSetUpdateRate, param.DisplayName));
                }
            }
        }


        #endregion
    }
}
