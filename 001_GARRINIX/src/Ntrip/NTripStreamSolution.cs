/*
 * Whether a stream comes from a single base or from a network solution.
 */
namespace GARRINIX.Ntrip
{
    public enum NTripStreamSolution
    {
        SingleBase = 0,
        Network = 1
    }
}
