/*
 * Emulator navigator contract: Reset is asynchronous, and Update advances by an interval and
 * returns a position with two doubles.
 */
using System;
using System.Threading.Tasks;
using GARRINIX.Positioning;

namespace ELBELIA.Gnss.Plugin
{
    public interface IEmulatorNavigator
    {
        Task Reset(GnssPosition position);

        Tuple<GnssPosition, double, double> Update(double interval, GnssPosition position);
    }
}
