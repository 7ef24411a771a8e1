using GARRINIX.Nmea;

namespace GARRINIX.Devices
{
    using SELVEREN.Common.Logging;

    using Nmea;

    using Properties;

    /// <summary>
    /// A synchronized gnss receiver for NMEA.
    /// </summary>
    public class SynchronizedNmeaReceiver : NmeaGnssReceiver
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SynchronizedNmeaReceiver"/> class.
        /// </summary>
        /// <param name="logger">
        /// The logger.
        /// </param>
        public SynchronizedNmeaReceiver(ILogger logger)
            : base(logger, new SynchronizedNmeaGnssDevice(logger))
        {
        }


        /// <summary>
        /// Gets the receiver name.
        /// </summary>
        public override string ReceiverName
        {
            get
            {
                return Resources.PerformanceNMEAReceiverType;
            }
        }

        /// <summary>
        /// Gets the synchronized nmea.
        /// </summary>
        public SynchronizedNmeaGnssDevice SynchronizedNmea
        {
            get
            {
                // The cast assumes NmeaProcessor is the SynchronizedNmeaGnssDevice passed to the
                // base constructor; a subclass passing another processor would make this throw
                // InvalidCastException.
                return (SynchronizedNmeaGnssDevice)this.NmeaProcessor;
            }
        }

        #endregion
    }
}
