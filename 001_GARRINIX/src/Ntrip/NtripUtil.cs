/*
 * Builds the raw HTTP GET requests an NTRIP client sends to a caster and converts coded
 * source-table fields to typed values. The four request builders differ only in their headers. The
 * Basic variants add an Authorization header, and the GGA variants accept RTCM content and append
 * the NMEA sentence after the blank line that ends the headers. Each converter throws
 * ArgumentException on an unknown code, and the integer converters let int.Parse exceptions
 * through for input that is not a number.
 */
using System;
using System.Text;

namespace GARRINIX.Ntrip
{
    public static class NtripUtil
    {
        #region Public Methods

        public static byte[] CreateRequest(string mountpoint)
        {
            if (mountpoint == null)
            {
                // A null mount point requests the root path, which a caster answers with its
                // source table.
                mountpoint = "";
            }

            var requestString = "GET /" + mountpoint + " HTTP/1.1\r\nUser-Agent: NTRIP GnssClient\r\nAccept: */*\r\n\r\n";

            return Encoding.UTF8.GetBytes(requestString);
        }

        public static byte[] CreateRequestAuth(string mountpoint, string username, string password)
        {
            if (mountpoint == null)
            {
                mountpoint = "";
            }

            // Unlike CreateRequest, this adds Connection: close and the Basic token built from the
            // given credentials.
            var requestString = "GET /" + mountpoint + " HTTP/1.1\r\nUser-Agent: NTRIP GnssClient\r\nAccept: */*\r\nConnection: close\r\nAuthorization: Basic "
                                + CreateBasicAuthToken(username, password) + "\r\n\r\n";

            return Encoding.UTF8.GetBytes(requestString);
        }

        public static byte[] CreateRequestGga(string mountpoint, string gga)
        {
            if (mountpoint == null)
            {
                mountpoint = "";
            }

            // The GGA sentence follows the blank line, placed where a body would go, and ends with
            // its own CRLF.
            var requestString = "GET /" + mountpoint + " HTTP/1.1\r\nUser-Agent: NTRIP GnssClient\r\nConnection: close\r\nAccept: rtk/rtcm, dgps/rtcm\r\n\r\n"
                                + gga + "\r\n";

            return Encoding.UTF8.GetBytes(requestString);
        }

        public static byte[] CreateRequestGgaAuth(string mountpoint, string username, string password, string gga)
        {
            if (mountpoint == null)
            {
                mountpoint = "";
            }

            var requestString = "GET /" + mountpoint + " HTTP/1.1\r\nUser-Agent: NTRIP GnssClient\r\nConnection: close\r\nAccept: rtk/rtcm, dgps/rtcm\r\nAuthorization: Basic "
                                + CreateBasicAuthToken(username, password) + "\r\n\r\n" + gga + "\r\n";

            return Encoding.UTF8.GetBytes(requestString);
        }

        public static NTripAuthenticationType GetAuthenticationTypeFromString(string str)
        {
            // Codes are compared after upper-casing, so "b" also gives Basic.
            switch (str.ToUpper())
            {
                case "N":
                    return NTripAuthenticationType.None;
                case "B":
                    return NTripAuthenticationType.Basic;
                case "D":
                    return NTripAuthenticationType.Digest;
                default:
                    throw new ArgumentException("Invalid stream authentication type.");
            }
        }

        public static NTripStreamCarrierInfoType GetCarrierFromString(string str)
        {
            // Accepts 0, 1 or 2 and casts the number straight to the enum, so the enum's numeric
            // values must match these codes.
            var result = int.Parse(str);
            if (result < 0 || result > 2)
            {
                throw new ArgumentException("Invalid stream carrier info descriptor.");
            }

            return (NTripStreamCarrierInfoType)result;
        }

        public static bool GetFeeRequiredFromString(string str)
        {
            switch (str.ToUpper())
            {
                case "Y":
                    return true;
                case "N":
                    return false;
                default:
                    throw new ArgumentException("Invalid fee required field.");
            }
        }

        public static bool GetNmeaRequiredFromString(string str)
        {
            // Only 0 and 1 are accepted, and 1 means an NMEA sentence is required.
            var result = int.Parse(str);
            if (result < 0 || result > 1)
            {
                throw new ArgumentException("Invalid stream authentication type.");
            }

            return result == 1;
        }

        public static bool GetNmeaSupportFromString(string str)
        {
            var result = int.Parse(str);
            // Same rule as GetNmeaRequiredFromString: 0 gives false, 1 gives true and anything
            // else throws.
            switch (result)
            {
                case 0:
                    return false;
                case 1:
                    return true;
                default:
                    throw new ArgumentException("Invalid NMEA support value.");
            }
        }

        public static NTripStreamSolution GetSolutionFromString(string str)
        {
            var result = int.Parse(str);
            if (result < 0 || result > 1)
            {
                throw new ArgumentException("Invalid stream authentication type.");
            }

            // 0 maps to SingleBase and 1 maps to Network.
            return result == 0 ? NTripStreamSolution.SingleBase : NTripStreamSolution.Network;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Joins user and password with a colon, encodes the text as ISO-8859-1 and converts the
        /// bytes to Base64. For example, "a" and "b" give "a:b", which becomes "YTpi".
        /// </summary>
        private static string CreateBasicAuthToken(string username, string password)
        {
            var input = username + ":" + password;
            byte[] inputBytes = Encoding.GetEncoding("iso-8859-1").GetBytes(input);
            return Convert.ToBase64String(inputBytes);
        }

        #endregion
    }
}
