/*
 * Immutable value that holds one constellation's entry for a CFG-GNSS command;
 * GnssSystemConfigurationCommand writes its fields into an eight-byte block.
 */
namespace GARRINIX.Devices.Ublox
{
    public struct GnssSystemConfigBlock
    {
        public GnssSystemConfigBlock(byte gnssId, byte reservedTrackingChannels, byte maxTrackingChannels, bool enable, byte sigCfgMask)
        {
            // The raw id is cast to the enum without a range check, so any byte value is accepted.
            GnssId = (GnssConstellations) gnssId;
            ReservedTrackingChannels = reservedTrackingChannels;
            MaxTrackingChannels = maxTrackingChannels;
            Enable = enable;
            SigCfgMask = sigCfgMask;
        }


        public GnssConstellations GnssId { get; }
        public byte ReservedTrackingChannels { get; }
        public byte MaxTrackingChannels { get; }
        public bool Enable { get; }
        public byte SigCfgMask { get; }
    }
}
