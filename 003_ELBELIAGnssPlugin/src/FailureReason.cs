/*
 * Internal enum of four failure reasons, from ErrorTooLarge to HorizontalPass.
 */
namespace ELBELIA.Gnss.Plugin
{
    internal enum FailureReason
    {
        ErrorTooLarge,
        Orientation,
        InsufficientDistance,
        HorizontalPass
    }
}
