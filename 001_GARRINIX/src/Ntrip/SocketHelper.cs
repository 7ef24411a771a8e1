namespace GARRINIX.Ntrip {
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// Static utility class.
    /// </summary>
    public static class SocketHelper {
        /// <summary>
        /// A process-wide cache that never expires. It keeps the first address resolved for each
        /// name.
        /// </summary>
        private static readonly Dictionary<string, byte[]> _hostNameCache = new Dictionary<string, byte[]>();

        /// <summary>
        /// Gets the host address.
        /// </summary>
        /// <param name="casterAddress">The caster address.</param>
        /// <returns>The host address.</returns>
        public static byte[] GetHostAddress(string casterAddress) {
            // Keys use the default case-sensitive comparer, so names differing only in case are
            // resolved and cached separately.
            if (_hostNameCache.ContainsKey(casterAddress)) {
                return _hostNameCache[casterAddress];
            }

            // Takes the first IPv4 address (4 bytes) DNS returns.
            // Exceptions thrown by Dns propagate.
            var ipAddress = Dns.GetHostAddresses(casterAddress).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);

            if (ipAddress == null) {
                // Failed lookups are not cached, so the next call tries DNS again.
                return null;
            }

            var ipBytes = ipAddress.GetAddressBytes();

            if (!_hostNameCache.ContainsKey(casterAddress)) {
                _hostNameCache.Add(casterAddress, ipBytes);
            }

            return ipBytes;
        }
    }
}
