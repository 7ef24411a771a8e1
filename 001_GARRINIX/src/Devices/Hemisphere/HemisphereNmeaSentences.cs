/*
 * NMEA sentence kinds with implicit values from 0, in listed order. Inserting a member renumbers
 * every later one.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public enum HemisphereNmeaSentences
    {
        Dtm,
        Gbs,
        Gga,
        Gll,
        Gns,
        Grs,
        Gsa,
        Gst,
        Gsv,
        Rmc,
        Rre,
        Vtg,
        Zda,
    }
}
