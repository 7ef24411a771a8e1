/*
 * Outcomes a command parser reports for a received chunk, from unhandled through complete to
 * failed.
 */
namespace GARRINIX.Devices.Commands
{
    public enum ParseResult
    {
        Unhandled,
        UnhandledWithRemainder,
        Handled,
        PartiallyHandled,
        Complete,
        CompleteWithRemainder,
        Failed,
        FailedCommandId
    }
}
