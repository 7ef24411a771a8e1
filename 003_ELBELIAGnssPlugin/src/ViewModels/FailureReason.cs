/*
 * Enumerates four failure reasons as plain values, with no behaviour attached.
 */
namespace ELBELIA.Gnss.Plugin.ViewModels
{
    internal enum FailureReason
    {
        ErrorTooLarge,
        Orientation,
        InsufficientDistance,
        HorizontalPass
    }
}
