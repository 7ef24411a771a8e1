/*
 * Asks the receiver for GSA NMEA sentences through the shared logging command.
 */
namespace ELBELIA.Gnss.Plugin.NovatelOEM6
{
    public class LogGsaCommand : LogNmeaCommand
    {
        internal LogGsaCommand()
            : base(NovatelCommandKey.LogGsa, "gpgsa") { }
    }
}
