/*
 * Binds the JascCommand base to the Gsv sentence and adds nothing else.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class GsvCommand : JascCommand
    {
        public GsvCommand() : base(HemisphereNmeaSentences.Gsv)
        {
        }
    }
}
