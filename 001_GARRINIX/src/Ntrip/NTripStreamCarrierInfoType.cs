/*
 * Carrier information a stream provides: No, L1, or L1L2.
 */
namespace GARRINIX.Ntrip
{
    public enum NTripStreamCarrierInfoType
    {
        No = 0,
        L1 = 1,
        L1L2 = 2
    }
}
