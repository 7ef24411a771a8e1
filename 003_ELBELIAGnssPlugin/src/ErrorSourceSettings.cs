/*
 * Pairs a fix quality with its GNSS error source settings as a mutable key/value record.
 */
using GARRINIX.Positioning;

namespace ELBELIA.Gnss.Plugin;

public class ErrorSourceSettings
{
    public FixQuality Key;
    public GnssErrorSourceSettings Value;
    
    public ErrorSourceSettings()
    {
    }
    
    public ErrorSourceSettings(FixQuality key, GnssErrorSourceSettings value)
    {
        Key = key;
        Value = value;
    }
}
