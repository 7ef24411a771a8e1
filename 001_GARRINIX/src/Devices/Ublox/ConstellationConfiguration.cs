/*
 * Exposes a u-blox receiver's GNSS constellation switches as checkbox parameters and moves their
 * state between the parameters and the receiver. The constructor creates one checkbox for each
 * GnssConstellations value except Galileo, BeiDou, IMES and QZSS. Refresh reads the receiver's
 * configuration blocks and ticks the matching boxes. Save reads the configuration again, collects
 * a block only for each constellation whose checkbox differs from the receiver, and sends them all
 * in one GnssSystemConfigurationCommand. Both methods cast the receiver to UbloxReceiver, so any
 * other IGnssReceiver type throws InvalidCastException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Ublox
{
    public class ConstellationConfiguration : ReceiverConfiguration
    {
        public ConstellationConfiguration() : base(UbloxConfigurationKeys.Constellation)
        {
            DisplayName = Resources.GnssConstellations;
            Description = Resources.GnssConstellationsDescription;
            // Enum.GetValues returns every declared member. A member added to GnssConstellations
            // and not filtered below must also get a case in ConvertToDisplay and GetDescription,
            // which otherwise throw ArgumentOutOfRangeException.
            IEnumerable<GnssConstellations> ids = Enum.GetValues(typeof(GnssConstellations)).Cast<GnssConstellations>();
            foreach (GnssConstellations id in ids)
            {
                // Only the remaining constellations, such as GPS, SBAS and GLONASS, become
                // checkboxes. Refresh and Save act only on these, so Save never sends a block for
                // the skipped systems.
                if (id == GnssConstellations.Galileo || id == GnssConstellations.BeiDou || id == GnssConstellations.Imes || id == GnssConstellations.Qzss)
                {
                    continue;
                }

                // Each checkbox uses the enum value as its ID, which Refresh and Save compare with
                // GnssSystemConfigBlock.GnssId.
                CheckboxConfigurationParameter<GnssConstellations> parameter = new CheckboxConfigurationParameter<GnssConstellations>(this, id, ConvertToDisplay(id), false, "ON", "OFF")
                {
                    Description = GetDescription(id),
                };
                Parameters.Add(parameter);
            }
        }

        public override void Refresh(IGnssReceiver receiver)
        {
            // All boxes are cleared first, so a constellation with no block in the receiver's
            // reply ends up unchecked instead of keeping an earlier state.
            foreach (CheckboxConfigurationParameter parameter in Parameters.OfType<CheckboxConfigurationParameter>())
            {
                parameter.IsChecked = false;
            }

            UbloxReceiver ublox = (UbloxReceiver)receiver;
            PollGnssSystemConfigurationCommand gnssConfiguration = ublox.RetrieveGnssConstellations();

            // A reply with no blocks or no block count counts as a failed poll. The boxes stay
            // cleared when the exception propagates.
            if (gnssConfiguration.ConfigBlocks == null || !gnssConfiguration.NumberOfConfigurationBlocks.HasValue)
            {
                throw new ReceiverCommandFailedException("Failed to refresh " + DisplayName);
            }

            foreach (GnssSystemConfigBlock block in gnssConfiguration.ConfigBlocks)
            {
                // Blocks for constellations that have no checkbox, such as the filtered ones, find
                // no parameter and are ignored.
                CheckboxConfigurationParameter<GnssConstellations> parameter = Parameters.OfType<CheckboxConfigurationParameter<GnssConstellations>>()
                    .FirstOrDefault(param => param.ID == block.GnssId);
                if (parameter != null)
                {
                    parameter.IsChecked = block.Enable;
                }
            }
        }

        public override void Save(IGnssReceiver receiver)
        {
            UbloxReceiver ublox = (UbloxReceiver)receiver;
            PollGnssSystemConfigurationCommand gnssConfiguration = ublox.RetrieveGnssConstellations();
            // The existing tracking channel count is needed because the outgoing command carries
            // it over unchanged along with the edited blocks.
            if (gnssConfiguration == null || !gnssConfiguration.NumberOfTrackingChannelsToUse.HasValue)
            {
                throw new ReceiverCommandFailedException("Failed to save " + DisplayName + " because existing GNSS configuration could not be retrieved");
            }

            List<GnssSystemConfigBlock> toSave = new List<GnssSystemConfigBlock>();

            foreach (CheckboxConfigurationParameter<GnssConstellations> parameter in Parameters.OfType<CheckboxConfigurationParameter<GnssConstellations>>())
            {
                // Make sure we don't actually change the configuration if it isn't needed
                if (!parameter.IsChecked)
                {
                    // For an unchecked box, Save skips a constellation that has no block on the
                    // receiver, as well as one whose block is already disabled. Only an enabled
                    // block becomes a disable request.
                    if (gnssConfiguration.ConfigBlocks.All(b => b.GnssId != parameter.ID))
                    {
                        continue; // Not configured on the receiver, so nothing to disable
                    }

                    GnssSystemConfigBlock block = gnssConfiguration.ConfigBlocks.FirstOrDefault(b => b.GnssId == parameter.ID);
                    if (block.GnssId == parameter.ID && !block.Enable)
                    {
                        continue; // Already disabled, so don't bother setting it
                    }
                }
                else
                {
                    // For a checked box, Save skips a block that is already enabled, so only a
                    // change from disabled to enabled is sent.
                    GnssSystemConfigBlock block = gnssConfiguration.ConfigBlocks.FirstOrDefault(b => b.GnssId == parameter.ID);
                    if (block.GnssId == parameter.ID && block.Enable)
                    {
                        continue; // Already enabled, so don't bother setting it
                    }
                }

                receiver.Logger.InfoFormatted("Changing GNSS system {0} to {1}", parameter.ID, parameter.IsChecked ? "ENABLED" : "DISABLED");
                // Example: if GPS is ticked while the receiver reports its GPS block as disabled,
                // the new block has ID GPS, minimum 0x7, maximum 0x10, enable true and mask 0x1.
                toSave.Add(new GnssSystemConfigBlock((byte)parameter.ID, GetMinTracking(parameter.ID), GetMaxTracking(parameter.ID), parameter.IsChecked, GetSignalConfigurationMask(parameter.ID)));
            }

            // The command is built and sent even when toSave is empty, with the polled channel
            // count carried over unchanged.
            GnssSystemConfigurationCommand command = new GnssSystemConfigurationCommand(gnssConfiguration.NumberOfTrackingChannelsToUse.Value, toSave.ToArray());
            receiver.SendCommand(command, true);
        }

        private string ConvertToDisplay(GnssConstellations value)
        {
            // GPS, SBAS and GLONASS take their names from localized resources. The other
            // constellations use fixed English names.
            switch (value)
            {
                case GnssConstellations.Gps:
                    return Resources.GPS;
                case GnssConstellations.Sbas:
                    return Resources.SBAS;
                case GnssConstellations.Galileo:
                    return "Galileo";
                case GnssConstellations.BeiDou:
                    return "BeiDou";
                case GnssConstellations.Imes:
                    return "IMES";
                case GnssConstellations.Qzss:
                    return "QZSS";
                case GnssConstellations.Glonass:
                    return Resources.GLONASS;
                default:
                    throw new ArgumentOutOfRangeException(nameof(value), value, null);
            }
        }

        private string GetDescription(GnssConstellations value)
        {
            // Descriptions are split the same way as in ConvertToDisplay: resources for GPS, SBAS
            // and GLONASS, and literal strings for the rest.
            switch (value)
            {
                case GnssConstellations.Gps:
                    return Resources.GpsDescription;
                case GnssConstellations.Sbas:
                    return Resources.SBASUbloxDescription;
                case GnssConstellations.Galileo:
                    return "Galileo is the global navigation satellite system (GNSS) that is currently being created by the European Union (EU) through the European Space Agency (ESA)";
                case GnssConstellations.BeiDou:
                    return "BeiDou is a GNSS operated by China.";
                case GnssConstellations.Imes:
                    return "The Indoor MEssaging System (IMES) is an extension to the QZSS specification.";
                case GnssConstellations.Qzss:
                    return "The Quasi Zenith Satellite System (QZSS) is a regional satellite augmentation system operated by Japan Aerospace Exploration Agency(JAXA).It is intended as an enhancement to GPS, to increase availability and positional accuracy.";
                case GnssConstellations.Glonass:
                    return Resources.GLONASSDescription;
                default:
                    throw new ArgumentOutOfRangeException(nameof(value), value, null);
            }
        }

        /// <summary>
        /// Sets the maximum tracking value written into each saved block. For every constellation
        /// it is at least the matching GetMinTracking value.
        /// </summary>
        private byte GetMaxTracking(GnssConstellations id)
        {
            switch (id)
            {
                case GnssConstellations.Gps:
                    return 0x10;
                case GnssConstellations.Sbas:
                    return 0x3;
                case GnssConstellations.Galileo:
                    return 0x4;
                case GnssConstellations.BeiDou:
                    return 0x10;
                case GnssConstellations.Imes:
                    return 0x5;
                case GnssConstellations.Qzss:
                    return 0x5;
                case GnssConstellations.Glonass:
                    return 0x10;
                default:
                    throw new ArgumentOutOfRangeException(nameof(id), id, null);
            }
        }

        /// <summary>
        /// Sets the minimum tracking value for each saved block. GPS, BeiDou and GLONASS share 0x7,
        /// SBAS has 0x1 and the rest have 0x0.
        /// </summary>
        private byte GetMinTracking(GnssConstellations id)
        {
            switch (id)
            {
                case GnssConstellations.Gps:
                    return 0x7;
                case GnssConstellations.Sbas:
                    return 0x1;
                case GnssConstellations.Galileo:
                    return 0x0;
                case GnssConstellations.BeiDou:
                    return 0x7;
                case GnssConstellations.Imes:
                    return 0x0;
                case GnssConstellations.Qzss:
                    return 0x0;
                case GnssConstellations.Glonass:
                    return 0x7;
                default:
                    throw new ArgumentOutOfRangeException(nameof(id), id, null);
            }
        }

        /// <summary>
        /// Sets the signal configuration mask for each saved block. Every constellation uses 0x1
        /// except QZSS, which uses 0x5.
        /// </summary>
        private byte GetSignalConfigurationMask(GnssConstellations id)
        {
            switch (id)
            {
                case GnssConstellations.Gps:
                    return 0x1;
                case GnssConstellations.Sbas:
                    return 0x1;
                case GnssConstellations.Galileo:
                    return 0x1;
                case GnssConstellations.BeiDou:
                    return 0x1;
                case GnssConstellations.Imes:
                    return 0x1;
                case GnssConstellations.Qzss:
                    return 0x5;
                case GnssConstellations.Glonass:
                    return 0x1;
                default:
                    throw new ArgumentOutOfRangeException(nameof(id), id, null);
            }
        }
    }
}
