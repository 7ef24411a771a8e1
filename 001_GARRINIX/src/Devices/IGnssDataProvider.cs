using System;

#nullable enable
namespace GARRINIX.Devices
{
    public interface IGnssDataProvider
    {
        /// <summary>
        ///     Gets a boolean indicating whether this data provider is currently processing data.
        /// </summary>
        bool IsEnabled { get; }

        event EventHandler<GnssDataReceivedEventArgs> DataReceived;

        /// <summary>
        ///     Cease processing data.
        /// </summary>
        void Disable();

        /// <summary>
        ///     Start processing data.
        /// </summary>
        void Enable();

        event EventHandler<GnssDeviceErrorEventArgs> Error;

        event EventHandler<bool> IsEnabledChanged;

        event EventHandler PulseReceived;

        /// <summary>
        /// Text overload; ReceiverCommand.Send uses it whenever AsciiCommand is non-empty.
        /// </summary>
        void SendCommand(string text);

        /// <summary>
        /// Raw byte overload, used for binary commands.
        /// </summary>
        void SendCommand(byte[] data);
    }
}
