using System;
using System.Threading.Tasks;
using GARRINIX.Positioning;

#nullable enable
namespace GARRINIX
{
    public interface IEmulatorNavigator
    {
        /// <summary>
        /// Task-returning: a navigator may await map data while it resets.
        /// </summary>
        Task Reset(GnssPosition position);

        /// <summary>
        /// The returned tuple carries the new position first, followed by two doubles.
        /// </summary>
        Tuple<GnssPosition, double, double> Update(double interval, GnssPosition position);
    }
}
