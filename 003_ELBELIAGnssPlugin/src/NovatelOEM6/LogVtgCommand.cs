/*
 * Asks the receiver for VTG NMEA sentences through the shared logging command.
 */
namespace ELBELIA.Gnss.Plugin.NovatelOEM6
{
    public class LogVtgCommand : LogNmeaCommand
    {
        internal LogVtgCommand()
            : base(NovatelCommandKey.LogVtg, "gpvtg") { }
    }
}
