/*
 * Three-letter NMEA sentence type codes, held as string constants without a talker prefix. Because
 * they are const, their values are compiled into the code that uses them, so changing one means
 * rebuilding that code.
 */
namespace GARRINIX.Nmea
{
    public static class NmeaStringMessages
    {
        public const string Gbs = "GBS";
        public const string Gga = "GGA";
        public const string Gll = "GLL";
        public const string Gns = "GNS";
        public const string Gsa = "GSA";
        public const string Gst = "GST";
        public const string Gsv = "GSV";
        public const string Rmc = "RMC";
        public const string Rre = "RRE";
        public const string Vtg = "VTG";
        public const string Zda = "ZDA";
    }
}
