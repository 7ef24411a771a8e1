/*
 * Authentication schemes for an NTRIP connection: none, Basic or Digest.
 */
namespace GARRINIX.Ntrip
{
    public enum NTripAuthenticationType
    {
        None = 0,
        Basic = 1,
        Digest = 2
    }
}
