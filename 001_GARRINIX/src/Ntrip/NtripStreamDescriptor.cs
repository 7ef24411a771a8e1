/*
 * Parses one semicolon-separated STR record from an NTRIP source table into typed stream
 * properties. Fields are read by fixed position, and the coded ones are converted through
 * NtripUtil. Any failure after the prefix check is rethrown as ArgumentException with the cause as
 * inner exception, so callers handle one exception type.
 */
using System;
using System.Globalization;

namespace GARRINIX.Ntrip
{
    public class NtripStreamDescriptor
    {
        #region Properties

        public NTripAuthenticationType Authentication { get; set; }
        public int Bitrate { get; set; }
        public NTripStreamCarrierInfoType Carrier { get; set; }
        public string CompressionAlgorithm { get; set; }
        public string Country { get; set; }
        public bool Fee { get; set; }
        public string Format { get; set; }
        public string FormatDetails { get; set; }
        public string Generator { get; set; }
        public string Identifier { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Misc { get; set; }
        public string MountPoint { get; set; }
        public string NavSystem { get; set; }
        public string Network { get; set; }
        public bool NmeaRequired { get; set; }
        public NTripStreamSolution Solution { get; set; }

        #endregion

        #region Public Methods

        public static NtripStreamDescriptor FromString(string descriptor)
        {
            // A record with 19 fields has indices 0 to 18. Index 0 is the record type, indices 1
            // to 17 fill the named properties below, and the last field goes to Misc.
            var data = descriptor.Split(';');

            // The prefix is compared without regard to case, and a wrong prefix is rejected before
            // the number of fields is looked at.
            if (data[0].ToUpper() != "STR")
            {
                throw new ArgumentException("Input string is not a valid NTRIP stream descriptor.");
            }

            try
            {
                // A record with fewer than 18 fields throws IndexOutOfRangeException here, and the
                // catch turns it into ArgumentException. Latitude and longitude are parsed with
                // the invariant culture, so they must use a dot as the decimal separator, while
                // Bitrate is parsed with the current culture. Misc is the last field when there
                // are more than 18 fields, otherwise null.
                var streamDescriptor = new NtripStreamDescriptor
                {
                    MountPoint = data[1],
                    Identifier = data[2],
                    Format = data[3],
                    FormatDetails = data[4],
                    Carrier = NtripUtil.GetCarrierFromString(data[5]),
                    NavSystem = data[6],
                    Network = data[7],
                    Country = data[8],
                    Latitude = double.Parse(data[9], CultureInfo.InvariantCulture),
                    Longitude = double.Parse(data[10], CultureInfo.InvariantCulture),
                    NmeaRequired = NtripUtil.GetNmeaRequiredFromString(data[11]),
                    Solution = NtripUtil.GetSolutionFromString(data[12]),
                    Generator = data[13],
                    CompressionAlgorithm = data[14],
                    Authentication = NtripUtil.GetAuthenticationTypeFromString(data[15]),
                    Fee = NtripUtil.GetFeeRequiredFromString(data[16]),
                    Bitrate = int.Parse(data[17]),
                    Misc = data.Length > 18 ? data[data.Length - 1] : null
                };

                return streamDescriptor;
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Input string is not a valid NTRIP stream descriptor.", ex);
            }
        }

        #endregion
    }
}
