/*
 * Binds the JascCommand base to the Rmc sentence and adds nothing else.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class RmcCommand : JascCommand
    {
        public RmcCommand() : base(HemisphereNmeaSentences.Rmc)
        {
        }
    }
}
