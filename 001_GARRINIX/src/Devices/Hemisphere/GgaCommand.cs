/*
 * Binds the JascCommand base to the Gga sentence and adds nothing else.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class GgaCommand : JascCommand
    {
        public GgaCommand() : base(HemisphereNmeaSentences.Gga)
        {
        }
    }
}
