/*
 * Data provider over a serial port. It adds a settable baud rate, port name and pulse flag, and
 * exposes the port, which may be null.
 */
using System.IO.Ports;
using JS.Common.IO.Ports;

#nullable enable
namespace GARRINIX.Devices
{
    public interface ISerialGnssDataProvider : IGnssDataProvider
    {
        int BaudRate { get; set; }

        string? PortName { get; set; }

        bool PulseEnabled { get; set; }

        ISerialPort? SerialPort { get; }
    }
}
