/*
 * Binds the JascCommand base to the Vtg sentence and adds nothing else.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public class VtgCommand : JascCommand
    {
        public VtgCommand() : base(HemisphereNmeaSentences.Vtg)
        {
        }
    }
}
