/*
 * Integer keys for configurations and their groups. Group keys and item keys share numbers:
 * NmeaLoggingGroupKey and NmeaMessages are both 0, AdvancedGroupKey and UpdateRate are both 1, and
 * MainGroup is -1.
 */
namespace GARRINIX.Devices.Ublox
{
    public static class UbloxConfigurationKeys
    {
        public const int AdvancedGroupKey = 1;
        public const int Constellation = 7;
        public const int Environment = 2;
        public const int MainGroup = -1;
        public const int MaskAngle = 5;
        public const int NmeaLoggingGroupKey = 0;
        public const int NmeaMessages = 0;
        public const int NmeaTalker = 9;
        public const int ResetReceiver = 8;
        public const int Sbas = 3;
        public const int SbasUsage = 4;
        public const int StaticHoldThreshold = 6;
        public const int UpdateRate = 1;
    }
}
