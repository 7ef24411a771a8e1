/*
 * Carries one reading's computed application rate and flow rate to ValuesReceived subscribers.
 */
using System;

namespace ELBELIA.Sprayer.Device.Sensors;

public class BoomSensorDataReceivedEventArgs(double applicationRate, double flowRate) : EventArgs
{
    public double ApplicationRate { get; } = applicationRate;
    public double FlowRate { get; } = flowRate;
}
