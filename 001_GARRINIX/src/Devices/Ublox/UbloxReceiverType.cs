/*
 * Known receiver models, with Unknown at zero as the default.
 */
namespace GARRINIX.Devices.Ublox
{
    public enum UbloxReceiverType
    {
        Unknown = 0,
        M8N = 1,
        M8T = 2
    }
}
