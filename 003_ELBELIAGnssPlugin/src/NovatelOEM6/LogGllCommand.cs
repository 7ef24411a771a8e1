/*
 * Asks the receiver for GLL NMEA sentences through the shared logging command.
 */
namespace ELBELIA.Gnss.Plugin.NovatelOEM6
{
    public class LogGllCommand : LogNmeaCommand
    {
        internal LogGllCommand()
            : base(NovatelCommandKey.LogGll, "gpgll") { }
    }
}
