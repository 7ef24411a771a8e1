/*
 * Receiver update rates whose numeric values equal their rate in hertz.
 */
namespace ELBELIA.Gnss.Plugin.NovatelOEM6
{
    public enum ReceiverUpdateRates
    {
        One = 1,
        Two = 2,
        Five = 5,
        Ten = 10,
        Twenty = 20
    }
}
