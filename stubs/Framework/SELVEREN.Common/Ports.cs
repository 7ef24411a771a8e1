// Stand-in for the maker's serial-port abstractions (JS.Common.IO.Ports, also SELVEREN.Common.IO.Ports and
// DorneBex.Core.IO.Ports): a serial port behind an interface, mirroring System.IO.Ports.
using System.IO;

namespace JS.Common.IO.Ports
{
    public interface ISerialPortProvider
    {
        ISerialPort GetPort(bool useTraditionalEvents = false);
    }

    /// <summary>Takes each chunk of bytes a port reads.</summary>
    public interface ISerialDataReceiver
    {
        void ReceiveData(Span<byte> data);
    }

    public interface ISerialPort : IDisposable, IAsyncDisposable
    {
        event EventHandler<SerialPortErrorReceivedEventArgs> ErrorReceived;

        event EventHandler<SerialPortPinChangedEventArgs> PinChanged;

        Stream BaseStream { get; }

        int BaudRate { get; set; }

        bool BreakState { get; }

        bool CDHolding { get; }

        bool IsOpen { get; }

        string PortName { get; set; }

        ValueTask Write(string text);

        void Write(byte[] data);

        void WriteLine(string data);

        /// <summary>Opens the port and hands each chunk read to the callback.</summary>
        void Enable(Action<byte[]> callback);

        ValueTask Disable();

        /// <summary>Opens the port and hands each chunk read to the receiver.</summary>
        ValueTask Enable(ISerialDataReceiver receiver)
        {
            Enable(data => receiver.ReceiveData(data));
            return ValueTask.CompletedTask;
        }

        ValueTask Write(ReadOnlyMemory<byte> data)
        {
            Write(data.ToArray());
            return ValueTask.CompletedTask;
        }

        ValueTask IAsyncDisposable.DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }

    public enum SerialError
    {
        RXOver,
        Overrun,
        RXParity,
        Frame,
        TXFull,
        Unknown
    }

    public enum SerialPinChange
    {
        CtsChanged,
        DsrChanged,
        CDChanged,
        Ring,
        Break
    }

    public class SerialPortErrorReceivedEventArgs : EventArgs
    {
        public SerialPortErrorReceivedEventArgs(SerialError eventType) => EventType = eventType;

        public SerialError EventType { get; }
    }

    public class SerialPortPinChangedEventArgs : EventArgs
    {
        public SerialPortPinChangedEventArgs(SerialPinChange eventType, bool? cdHolding, bool ctsHolding, bool dsrHolding)
        {
            EventType = eventType;
            CdHolding = cdHolding;
            CtsHolding = ctsHolding;
            DsrHolding = dsrHolding;
        }

        public SerialPinChange EventType { get; }

        public bool? CdHolding { get; }

        public bool CtsHolding { get; }

        public bool DsrHolding { get; }
    }
}
