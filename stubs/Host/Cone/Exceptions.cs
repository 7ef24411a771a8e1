// Stand-in for the host program's plot position error (ELBELIA.Alta.Exceptions): raised when a plot position is read
// outside the ranges and rows of the map (an attached device's diagnostics read for a plot that does not exist).
namespace ELBELIA.Alta.Exceptions
{
    public class PlotPositionRangeException : Exception
    {
    }
}
