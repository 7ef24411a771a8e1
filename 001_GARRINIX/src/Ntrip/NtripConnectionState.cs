/*
 * Two connection states: Disconnected is zero and Connected is one.
 */
namespace GARRINIX.Ntrip
{
    public enum NtripConnectionState
    {
        Disconnected = 0,
        Connected = 1
    }
}
