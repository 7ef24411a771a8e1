/*
 * Classifies why an NTRIP connection failed: DNS lookup, timeout, authorization, mount point or
 * unknown.
 */
namespace ELBELIA.Gnss.Plugin
{
    public enum NtripConnectionFailureReason
    {
        DnsLookupFailure,

        Timeout,

        Unauthorized,

        InvalidMountPoint,

        Unknown
    }
}
