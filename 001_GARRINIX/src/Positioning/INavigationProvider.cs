/*
 * Contract for a disposable source that steps through a sequence of 3D waypoints, exposing the
 * current point, its number and the total count.
 */
using GARRINIX.Geometry;
using System;

namespace GARRINIX.Positioning
{
    public interface INavigationProvider : IDisposable
    {
        Point3D CurrentWaypoint { get; }
        int CurrentWaypointNumber { get; }
        int TotalWaypoints { get; }

        bool MoveToNextWaypoint();
    }
}
