/*
 * Binds the JascCommand base to the Gsa sentence and adds nothing else.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class GsaCommand : JascCommand
    {
        public GsaCommand() : base(HemisphereNmeaSentences.Gsa)
        {
        }
    }
}
