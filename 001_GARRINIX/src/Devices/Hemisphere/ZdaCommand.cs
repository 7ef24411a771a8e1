/*
 * Binds the JascCommand base to the Zda sentence and adds nothing else.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class ZdaCommand : JascCommand
    {
        public ZdaCommand() : base(HemisphereNmeaSentences.Zda)
        {
        }
    }
}
