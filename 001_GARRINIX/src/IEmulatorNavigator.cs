using System;
using GARRINIX.Positioning;

#nullable enable
namespace GARRINIX
{
    public interface IEmulatorNavigator
    {
        void Reset(GnssPosition position);

        /// <summary>
        /// The returned tuple carries the new position first, followed by two doubles.
        /// </summary>
        Tuple<GnssPosition, double, double> Update(double interval, GnssPosition position);
    }
}
