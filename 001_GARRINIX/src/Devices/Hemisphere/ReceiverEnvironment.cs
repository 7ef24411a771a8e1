/*
 * Receiver environment choices, numbered 0 to 3 in listed order.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public enum ReceiverEnvironment
    {
        OpenSky,
        Forest,
        Fast,
        Custom,
    }
}
