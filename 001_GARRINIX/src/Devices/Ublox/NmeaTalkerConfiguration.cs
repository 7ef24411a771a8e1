/*
 * Lets the user view and change the main NMEA talker ID of a Ublox receiver through a single
 * pick-list parameter. Refresh polls the receiver's NMEA protocol settings, keeps that poll in
 * _refreshCommand and selects the polled main talker ID in the parameter. Save writes the selected
 * ID back by resending every other polled setting unchanged, so Refresh and Save share the cached
 * poll. Save polls again on its own if no usable poll is cached. UbloxNmeaTalkerParameter supplies
 * the display text and descriptions, and decides which talker IDs are offered.
 */
using System;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// NMEA talker configuration for Ublox GPS receiver
    /// </summary>
    internal class NmeaTalkerConfiguration : ReceiverConfiguration
    {
        private readonly UbloxNmeaTalkerParameter _nmeaTalkerParameter;
        /// <summary>
        /// Last poll reply, shared by Refresh and Save; Save reuses it only when its Filter field
        /// was filled in.
        /// </summary>
        private PollNmeaProtocolCommand _refreshCommand;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public NmeaTalkerConfiguration(): base(UbloxConfigurationKeys.NmeaTalker)
        {
            DisplayName = Resources.NmeaTalkerId;
            Description = Resources.NmeaTalkerIdDescription;

            _nmeaTalkerParameter = new UbloxNmeaTalkerParameter(this);

            Parameters.Add(_nmeaTalkerParameter);
        }

        /// <summary>
        /// Refreshes the configuration. 
        /// </summary>
        /// <param name="receiver">Receiver to use</param>
        /// <remarks>Should be used to refresh the configuration from the receiver</remarks>
        public override void Refresh(IGnssReceiver receiver)
        {
            _refreshCommand = new PollNmeaProtocolCommand();
            receiver.SendCommand(_refreshCommand, true);

            // Only the two talker fields are checked here, because Refresh reads nothing else from
            // the reply.
            if (_refreshCommand.MainTalkerId == null || _refreshCommand.GsvTalkerId == null)
            {
                throw new ReceiverCommandFailedException("Failed to refresh NMEA protocol");
            }

            // The raw byte is cast to the enum directly, with no check that it matches a defined
            // member.
            NmeaTalkerIds nmeaTalkerIds = (NmeaTalkerIds)_refreshCommand.MainTalkerId.Value;

            receiver.Logger.InfoFormatted("Current talker ID: {0}", nmeaTalkerIds);

            _nmeaTalkerParameter.Select(nmeaTalkerIds);
        }

        /// <summary>
        /// Updates the receiver with the current selected value
        /// </summary>
        /// <param name="receiver">Receiver to configure</param>
        public override void Save(IGnssReceiver receiver)
        {
            // get original settings from receiver
            if (_refreshCommand?.Filter == null)
            {
                _refreshCommand = new PollNmeaProtocolCommand();
                receiver.SendCommand(_refreshCommand, true);
            }

            // Every field is required because the configure command rewrites all of them. A null
            // field means the reply was not parsed, since PollNmeaProtocolCommand only fills these
            // fields from a payload of at least 12 bytes.
            if (_refreshCommand.Filter == null ||
                _refreshCommand.NmeaVersionByte == null ||
                _refreshCommand.MaxNumSv == null ||
                _refreshCommand.Flags == null ||
                _refreshCommand.GnssToFilter == null ||
                _refreshCommand.SvNumbering == null ||
                _refreshCommand.MainTalkerId == null ||
                _refreshCommand.GsvTalkerId == null)
            {
                throw new ReceiverCommandFailedException("Failed to refresh the NMEA protocol so that the command could be saved");
            }

            NmeaTalkerIds mainTalkerId = (NmeaTalkerIds)_nmeaTalkerParameter.SelectedItem.Item;

            byte mainTalkerIdByte = (byte)mainTalkerId;

            byte gsvTalker;

            // Any explicit main ID gives a GSV byte of 1 and Auto gives 0. For example, selecting
            // Gn sends (byte)Gn with 1.
            if (mainTalkerId != NmeaTalkerIds.Auto)
            {
                gsvTalker = 1;
            }
            else
            {
                gsvTalker = 0;
            }

            receiver.Logger.InfoFormatted("Updating talker ID to {0}", mainTalkerId);

            // All other fields are copied from the poll, so only the talker bytes change.
            // BdsTalkerId is null when the poll reply was shorter than 14 bytes.
            ConfigureNmeaProtocolCommand setNmeaProtocolCommand = new ConfigureNmeaProtocolCommand(
                _refreshCommand.Filter.Value,
                _refreshCommand.NmeaVersionByte.Value,
                _refreshCommand.MaxNumSv.Value,
                _refreshCommand.Flags.Value,
                _refreshCommand.GnssToFilter.Value,
                _refreshCommand.SvNumbering.Value,
                mainTalkerIdByte,
                gsvTalker,
                _refreshCommand.BdsTalkerId);

            receiver.SendCommand(setNmeaProtocolCommand, true);

            // A missing acknowledgement (null) counts as failure, just like an explicit negative
            // one.
            if (setNmeaProtocolCommand.Acknowledged == null || !setNmeaProtocolCommand.Acknowledged.Value)
            {
                throw new ReceiverCommandFailedException("Failed to set the NMEA protocol. Command was not acknowledged");
            }
        }
    }

    /// <summary>
    /// Class representing NMEA talker parameter for Ublox GPS receiver
    /// </summary>
    public class UbloxNmeaTalkerParameter : EnumPickListConfigurationParameter<NmeaTalkerIds>
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="parent">Parent configuration whose receiver is to be refreshed</param>
        public UbloxNmeaTalkerParameter(ReceiverConfiguration parent)
            :base(parent)
        {
        }

        /// <inheritdoc />
        protected override string GetDescription(NmeaTalkerIds value)
        {
            // Descriptions exist only for the three eligible values; every other value gets null.
            switch (value)
            {
                case NmeaTalkerIds.Auto:
                    return Resources.AutoTalkerIdDescription;
                case NmeaTalkerIds.Gp:
                    return Resources.GPTalkerIdDescription;
                case NmeaTalkerIds.Gn:
                    return Resources.GNTalkerIdDescription;
                default:
                    return null;
            }
        }

        /// <inheritdoc />
        protected override string GetDisplayValue(NmeaTalkerIds type)
        {
            // Any value outside the six listed members throws instead of being shown.
            switch (type)
            {
                case NmeaTalkerIds.Auto:
                    return Resources.Auto;
                case NmeaTalkerIds.Gp:
                    return "GP";
                case NmeaTalkerIds.Gl:
                    return "GL";
                case NmeaTalkerIds.Gn:
                    return "GN";
                case NmeaTalkerIds.Ga:
                    return "GA";
                case NmeaTalkerIds.Gb:
                    return "GB";

                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        /// <inheritdoc />
        protected override bool IsEligible(PickListItem value, NmeaTalkerIds enumValue)
        {
            // Only Auto, Gp and Gn are reported as eligible, while Gl, Ga and Gb are reported as
            // ineligible. Unknown values throw.
            switch (enumValue)
            {
                case NmeaTalkerIds.Auto:
                    return true;
                case NmeaTalkerIds.Gp:
                    return true;
                case NmeaTalkerIds.Gl:
                    return false;
                case NmeaTalkerIds.Gn:
                    return true;
                case NmeaTalkerIds.Ga:
                    return false;
                case NmeaTalkerIds.Gb:
                    return false;
                default:
                    throw new ArgumentOutOfRangeException(nameof(enumValue), enumValue, null);
            }
        }
    }
}
