/*
 * Update rates; each member from Zero through Twenty carries its own number as its value.
 */
namespace GARRINIX.Devices
{
    public enum ReceiverUpdateRates
    {
        Zero = 0,
        One = 1,
        Two = 2,
        Four = 4,
        Five = 5,
        Ten = 10,
        Twenty = 20,
        FiveSeconds = 55
    }
}
