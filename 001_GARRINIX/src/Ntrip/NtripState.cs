/*
 * NTRIP progress states, from Inactive through Connecting to CorrectionsApplied.
 */
namespace GARRINIX.Ntrip
{
    public enum NtripState
    {
        Inactive = 0,
        Disconnected = 1,
        Connecting = 2,
        CorrectionsApplied = 3
    }
}
