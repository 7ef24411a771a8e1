/*
 * Asks the receiver for GGA NMEA sentences through the shared logging command.
 */
namespace ELBELIA.Gnss.Plugin.NovatelOEM6
{
    public class LogGgaCommand : LogNmeaCommand
    {
        internal LogGgaCommand()
            : base(NovatelCommandKey.LogGga, "gpggalong") { }
    }
}
