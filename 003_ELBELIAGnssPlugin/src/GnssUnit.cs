/*
 * Registers the degree unit lazily on first access, then reuses that instance.
 */
using ELBELIA.Gnss.Plugin.Properties;
using SELVEREN.Common.Units;

namespace ELBELIA.Gnss.Plugin;

public static class GnssUnit
{
    static Unit? _degrees;
    public static Unit Degrees => 
           _degrees ??= Unit.Register("°", Resources.degrees, "Degrees");
}
