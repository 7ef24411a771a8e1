/*
 * Wraps one received CanData value together with a settable Handled flag.
 */
namespace ELBELIA.Sprayer.Device.Actuators.Commands;

using Devices;
using Devices.VCG;

public class DigitalInputCanDataReceivedEventArgs
{
    public DigitalInputCanDataReceivedEventArgs(CanData canData)
    {
        CanData = canData;
    }

    public CanData CanData { get; }

    public bool Handled { get; set;}
}
