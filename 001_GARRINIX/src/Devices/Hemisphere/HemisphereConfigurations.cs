/*
 * Integer keys for Hemisphere receiver configurations, one per setting. The values 0 to 10 each
 * appear once and are listed by name, not number. A new key needs a value not yet used.
 */
namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    ///     Provides constants for the default configurations keys.
    /// </summary>
    public static class HemisphereConfigurations
    {
        public const int BaudRate = 3;
        public const int BinaryMessages = 6;
        public const int Environment = 0;
        public const int Mask = 4;
        public const int Mode = 5;
        public const int NmeaPrecision = 10;
        public const int NmeaStrings = 1;
        public const int NmeaTalker = 9;
        public const int ResetReceiver = 7;
        public const int SBAS = 8;
        public const int UpdateRate = 2;
    }
}
