using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// Checkbox that turns one NMEA output message of the receiver on or off
    /// </summary>
    internal class UbloxNmeaMessageParameter : CheckboxConfigurationParameter
    {
        /// <summary>
        /// The NMEA output message accessed by this object
        /// </summary>
        public UbloxNmeaMessages Message { get; }

        /// <summary>
        /// One checkbox for each NMEA output message, labelled ON and OFF.
        /// </summary>
        public UbloxNmeaMessageParameter(ReceiverConfiguration parent, UbloxNmeaMessages value)
            : base(parent, null, false, "ON", "OFF")
        {
            Message = value;
            // The display name is the three-letter message id, and the description comes from
            // resources.
            switch (value)
            {
                // The resource names follow no single pattern, so each case names its own.
                case UbloxNmeaMessages.Dtm:
                    DisplayName = "DTM";
                    Description = Resources.DatumReferenceNmeaMessage;
                    break;

                case UbloxNmeaMessages.Gbs:
                    DisplayName = "GBS";
                    Description = Resources.GBSNMMEADescription;
                    break;

                case UbloxNmeaMessages.Gga:
                    DisplayName = "GGA";
                    Description = Resources.GGANmeaDescription;
                    break;

                case UbloxNmeaMessages.Gll:
                    DisplayName = "GLL";
                    Description = Resources.GllNmeaDescription;
                    break;

                case UbloxNmeaMessages.Gns:
                    DisplayName = "GNS";
                    Description = Resources.GnsNmeaDescription;
                    break;

                case UbloxNmeaMessages.Grs:
                    DisplayName = "GRS";
                    Description = Resources.GrsNmeaDescription;
                    break;

                case UbloxNmeaMessages.Gsa:
                    DisplayName = "GSA";
                    Description = Resources.GSANmeaDescription;
                    break;

                case UbloxNmeaMessages.Gst:
                    DisplayName = "GST";
                    Description = Resources.GSTNmeaDescription;
                    break;

                case UbloxNmeaMessages.Gsv:
                    DisplayName = "GSV";
                    Description = Resources.GSVNmeaDescription;
                    break;

                case UbloxNmeaMessages.Rmc:
                    DisplayName = "RMC";
                    Description = Resources.RMCNmeaDescription;
                    break;

                case UbloxNmeaMessages.Vtg:
                    DisplayName = "VTG";
                    Description = Resources.VTGNmeaDescription;
                    break;

                case UbloxNmeaMessages.Zda:
                    DisplayName = "ZDA";
                    Description = Resources.ZDANmeaDescription;
                    break;

                // The query and text messages are left out by NmeaMessageConfiguration and have no
                // checkbox.
                default:
                    // A message that is given a checkbox needs a case above; without one, building
                    // its parameter throws here.
                    throw new System.ArgumentOutOfRangeException(nameof(value), value, null);
            }
        }
    }
}
