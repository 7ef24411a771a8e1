/*
 * Lists the additional trip actions, None, RemoteEnter and Warning, for
 * IGnssAttachment.AdditionalTripAction.
 */
namespace ELBELIA.Gnss.Plugin
{
    public enum AdditionalTripAction
    {
        None,

        RemoteEnter,

        Warning,
    }
}
