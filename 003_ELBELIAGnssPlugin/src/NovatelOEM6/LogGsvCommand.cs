/*
 * Asks the receiver for GSV NMEA sentences through the shared logging command.
 */
namespace ELBELIA.Gnss.Plugin.NovatelOEM6
{
    public class LogGsvCommand : LogNmeaCommand
    {
        internal LogGsvCommand()
            : base(NovatelCommandKey.LogGsv, "gpgsv") { }
    }
}
