/*
 * Binds the JascCommand base to the Gns sentence and adds nothing else.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class GnsCommand : JascCommand
    {
        public GnsCommand() : base(HemisphereNmeaSentences.Gns)
        {
        }
    }
}
