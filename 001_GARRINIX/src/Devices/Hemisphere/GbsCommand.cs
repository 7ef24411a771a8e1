/*
 * Binds the JascCommand base to the Gbs sentence and adds nothing else.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class GbsCommand : JascCommand
    {
        public GbsCommand() : base(HemisphereNmeaSentences.Gbs)
        {
        }
    }
}
