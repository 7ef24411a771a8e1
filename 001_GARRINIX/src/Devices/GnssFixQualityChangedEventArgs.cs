/*
 * Reports a fix quality together with its fix type, both taken unchanged from the constructor.
 */
namespace GARRINIX.Devices
{
    using System;

    public class GnssFixQualityChangedEventArgs : EventArgs
    {
        public GnssFixQualityChangedEventArgs(Positioning.FixQuality fixQuality, Positioning.FixType fixType)
        {
            FixQuality = fixQuality;
            FixType = fixType;
        }

        public Positioning.FixQuality FixQuality { get; }

        public Positioning.FixType FixType { get; }
    }
}
