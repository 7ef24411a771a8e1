/*
 * Outcomes of probing a data provider for a receiver.
 */
#nullable enable
namespace GARRINIX.Devices
{
    public enum DetectionResult
    {
        Timeout,
        ReceiverReplyFailed,
        ErrorOut,
        Success,
        NoData
    }
}
