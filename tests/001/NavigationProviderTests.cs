// Waypoint navigation providers step through their waypoints.
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using Xunit;

namespace Embedded.Tests.Garrinix;

public class NavigationProviderTests
{
    [Fact]
    public void Providers_step_through_their_waypoints_and_stop_at_the_last()
    {
        var waypoints = new[] { new Point3D(-93, 45, 300), new Point3D(-93.1, 45.1, 310), new Point3D(-93.2, 45.2, 320) };
        using INavigationProvider multi = new MultiWaypointNavigationProvider(waypoints);

        // The starting waypoint is recorded before the first move, so each waypoint appears once
        // and numbering starts at 1.
        var visited = new List<(int, Point3D)> { (multi.CurrentWaypointNumber, multi.CurrentWaypoint) };
        while (multi.MoveToNextWaypoint())
        {
            visited.Add((multi.CurrentWaypointNumber, multi.CurrentWaypoint));
        }

        Assert.Equal(new[] { (1, waypoints[0]), (2, waypoints[1]), (3, waypoints[2]) }, visited);
        Assert.Equal(3, multi.TotalWaypoints);
        // At the last waypoint a further move returns false and leaves the current waypoint
        // unchanged.
        Assert.False(multi.MoveToNextWaypoint());
        Assert.Same(waypoints[2], multi.CurrentWaypoint);

        using INavigationProvider single = new SingleWaypointNavigationProvider(waypoints[1]);
        // A single waypoint has no next one, so the first move already fails.
        Assert.False(single.MoveToNextWaypoint());
        Assert.Equal((1, 1, waypoints[1]), (single.CurrentWaypointNumber, single.TotalWaypoints, single.CurrentWaypoint));
    }
}
