/*
 * Defines the digital input mode, stored as a byte, and the eight digital input ports numbered
 * from zero.
 */
namespace ELBELIA.Sprayer.Device.Actuators
{
    public enum DigitalInputMode : byte
    {
        LimitSwitch = 0,
        Counter = 1
    }
}

namespace ELBELIA.Sprayer.Device.Actuators.Commands
{
    /// <summary>
    /// Zero-based values match both the CAN frame Index and positions in
    /// DigitalInputReadingProperties.
    /// </summary>
    public enum DigitalInputPort : int
    {
        DigitalInputPort1 = 0,
        DigitalInputPort2 = 1,
        DigitalInputPort3 = 2,
        DigitalInputPort4 = 3,
        DigitalInputPort5 = 4,
        DigitalInputPort6 = 5,
        DigitalInputPort7 = 6,
        DigitalInputPort8 = 7
    }
}
