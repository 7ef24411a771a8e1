/*
 * Binds the JascCommand base to the Gll sentence and adds nothing else.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class GllCommand : JascCommand
    {
        public GllCommand() : base(HemisphereNmeaSentences.Gll)
        {
        }
    }
}
