/*
 * Option values 1 and 2 for MSGQUEUEOPTIONS.Flags; each value is a distinct bit.
 */
namespace GARRINIX
{
    internal enum MSGQUEUEOPTIONSFlags
    {
        MSGQUEUE_NOPRECOMMIT = 1,
        MSGQUEUE_ALLOW_BROKEN = 2
    }
}
