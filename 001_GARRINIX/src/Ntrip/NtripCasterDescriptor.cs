namespace GARRINIX.Ntrip {
    using System;
    using System.Globalization;

    /// <summary>
    /// The caster descriptor.
    /// </summary>
    public class NtripCasterDescriptor {
        /// <summary>
        /// Gets or sets the country.
        /// </summary>
        /// <value>The country.</value>
        public string Country {
            get; set;
        }

        /// <summary>
        /// Gets or sets the fallback host.
        /// </summary>
        /// <value>The fallback host.</value>
        public string FallbackHost {
            get; set;
        }

        /// <summary>
        /// Gets or sets the fallback port.
        /// </summary>
        /// <value>The fallback port.</value>
        public int FallbackPort {
            get; set;
        }

        /// <summary>
        /// Gets or sets the host.
        /// </summary>
        /// <value>The host.</value>
        public string Host {
            get; set;
        }

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public string Identifier {
            get; set;
        }

        /// <summary>
        /// Gets or sets the latitude.
        /// </summary>
        /// <value>The latitude.</value>
        public double Latitude {
            get; set;
        }

        /// <summary>
        /// Gets or sets the longitude.
        /// </summary>
        /// <value>The longitude.</value>
        public double Longitude {
            get; set;
        }

        /// <summary>
        /// Gets or sets the miscellaneous.
        /// </summary>
        /// <value>The miscellaneous.</value>
        public string Misc {
            get; set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="NtripCasterDescriptor" /> is NMEA support.
        /// </summary>
        /// <value><c>true</c> if NMEA support; otherwise, <c>false</c>.</value>
        public bool NmeaSupport {
            get; set;
        }

        /// <summary>
        /// Gets or sets the operator.
        /// </summary>
        /// <value>The operator.</value>
        public string Operator {
            get; set;
        }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        /// <value>The port.</value>
        public int Port {
            get; set;
        }

        /// <summary>
        /// Parses the specified text into a <see cref="NtripCasterDescriptor" /> object.
        /// </summary>
        /// <param name="descriptor">The descriptor.</param>
        /// <returns>An instance of the caster descriptor filled with information.</returns>
        /// <exception cref="ArgumentException">The text did not contain a caster descriptor.</exception>
        public static NtripCasterDescriptor FromString(string descriptor) {
            // Field positions: 0 is the record type, 1 host, 2 port, 3 identifier, 4 operator, 5
            // NMEA flag, 6 country, 7 latitude, 8 longitude, then optional fallback host, fallback
            // port and misc. Fewer than 9 fields throws IndexOutOfRangeException, and null input
            // throws NullReferenceException.
            var split = descriptor.Split(';');

            // The record type is matched case-insensitively, so "cas" is accepted.
            if (split[0].ToUpper() != "CAS") {
                throw new ArgumentException("Input string is not a valid NTRIP caster descriptor.");
            }

            // Latitude and longitude are parsed with the invariant culture, so the decimal
            // separator is always '.'. Exceptions from the int and double parsing propagate to the
            // caller.
            var casterDescriptor = new NtripCasterDescriptor {
                Host = split[1],
                Port = int.Parse(split[2]),
                Identifier = split[3],
                Operator = split[4],
                NmeaSupport = NtripUtil.GetNmeaSupportFromString(split[5]),
                Country = split[6],
                Latitude = double.Parse(split[7], CultureInfo.InvariantCulture),
                Longitude = double.Parse(split[8], CultureInfo.InvariantCulture),
                FallbackHost = split.Length > 9 ? split[9] : null,
                FallbackPort = split.Length > 10 ? int.Parse(split[10]) : 0,
                Misc = split.Length > 11 ? split[split.Length - 1] : null
            };

            return casterDescriptor;
        }
    }
}
