/*
 * Turns a semicolon-separated NET record into a descriptor, with the authentication and fee text
 * converted through NtripUtil.
 */
using System;

namespace GARRINIX.Ntrip
{
    public class NtripNetworkDescriptor
    {
        public NTripAuthenticationType Authentication { get; set; }

        public bool Fee { get; set; }

        public string Identifier { get; set; }

        public string Misc { get; set; }

        public string Operator { get; set; }

        public string WebNet { get; set; }

        public string WebReg { get; set; }

        public string WebStr { get; set; }

        public static NtripNetworkDescriptor FromString(string descriptor)
        {
            var parts = descriptor.Split(';');
            // Field 0 is compared after ToUpper, so net or Net also pass; any other value throws
            // ArgumentException.
            if (parts[0].ToUpper() != "NET")
            {
                throw new ArgumentException(Properties.Resources.NtripCasterInvalid);
            }

            // Fields 1 to 7 are read by position, so a record with fewer than eight fields throws
            // IndexOutOfRangeException. Misc is the last field only when there are more than
            // eight; for example, ten fields give parts[9] and skip parts[8].
            var networkDescriptor = new NtripNetworkDescriptor
                     {
                         Identifier = parts[1],
                         Operator = parts[2],
                         Authentication = NtripUtil.GetAuthenticationTypeFromString(parts[3]),
                         Fee = NtripUtil.GetFeeRequiredFromString(parts[4]),
                         WebNet = parts[5],
                         WebStr = parts[6],
                         WebReg = parts[7],
                         Misc = parts.Length > 8 ? parts[parts.Length - 1] : null
                     };
            return networkDescriptor;
        }
    }
}
