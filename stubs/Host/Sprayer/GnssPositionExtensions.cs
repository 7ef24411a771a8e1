// Stands in for the host's GNSS position helpers (ELBELIA.Alta.Gnss.Extensions): how old a received fix is.
using GARRINIX.Positioning;

namespace ELBELIA.Alta.Gnss.Extensions
{
    public static class GnssPositionExtensions
    {
        /// <summary>The time since the fix was received.</summary>
        public static TimeSpan GetElapsedTime(this GnssPosition position) => DateTime.UtcNow - (position.ReceiveTime ?? position.TimeStamp ?? DateTime.UtcNow);
    }
}
