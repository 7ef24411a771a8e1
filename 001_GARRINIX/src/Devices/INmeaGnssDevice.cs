using System;
using GARRINIX.Nmea;

#nullable enable
namespace GARRINIX.Devices
{
    /// <summary>
    ///     Extends the <see cref="IGnssDevice" /> to include NMEA specific events.
    /// </summary>
    public interface INmeaGnssDevice : IGnssDevice
    {
        /// <summary>
        ///     The provider the device reads its NMEA data from; null while it has none.
        /// </summary>
        IGnssDataProvider? DataProvider { get; }

        /// <summary>
        ///     This event is triggered when the GPS or receiver provides a properly parsed GGA message.
        /// </summary>
        event EventHandler<NmeaGgaStringEventArgs> GgaReceived;

        /// <summary>
        /// A checksum failure and a parse failure are reported on separate events.
        /// </summary>
        event EventHandler<NmeaEventArgs> NmeaChecksumFailed;

        /// <summary>
        /// Raised when a sentence passed its checksum but could not be parsed.
        /// </summary>
        event EventHandler<NmeaEventArgs> NmeaParseFailed;

        /// <summary>
        ///     This event is triggered when the receiver provides an NMEA message, but the checksum is not validated.
        /// </summary>
        event EventHandler<NmeaEventArgs> NmeaReceived;
    }
}
