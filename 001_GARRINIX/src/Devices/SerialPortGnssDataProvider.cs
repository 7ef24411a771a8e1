/*
 * Adapts a serial port into a GNSS data source. Enable opens the port and hands it a callback that
 * turns each received byte chunk into a DataReceived event; Disable closes it. Both then report
 * the port's open state through IsEnabledChanged. Port error events become Error events carrying
 * an exception that names the error type and the port. When pulse handling is on, carrier-detect
 * drops raise PulseReceived, and drops under 900 ms apart are reported as errors instead.
 */
using System;
using System.IO;

namespace GARRINIX.Devices
{
    public class SerialPortGnssDataProvider : IDisposable, ISerialGnssDataProvider, IGnssDataProvider
    {
        private DateTime _lastPulse;

        public SerialPortGnssDataProvider(JS.Common.IO.Ports.ISerialPort port, bool isBlueTooth)
        {
            SerialPort = port;
            this.IsBlueTooth = isBlueTooth;
            SerialPort.ErrorReceived += WhenErrorIsReceived;
            SerialPort.PinChanged += WhenPinChanges;
            // The instance flag starts from the static setting, but pin handling accepts either
            // flag, so switching the static one on also affects instances that already exist.
            this.PulseEnabled = IsPulseEnabled;
        }

        public SerialPortGnssDataProvider(JS.Common.IO.Ports.ISerialPortProvider portProvider, bool isBluetooth) : this(portProvider.GetPort(), isBluetooth)
        {
        }

        public bool IsBlueTooth { get; }

        /// <summary>
        /// Enable to use the PPS (pulse per second) signal in serial port pins - see
        /// https://en.wikipedia.org/wiki/Pulse-per-second_signal
        /// </summary>
        public static bool IsPulseEnabled { get; set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public JS.Common.IO.Ports.ISerialPort SerialPort { get; }

        public bool PulseEnabled { get; set; }

        public string PortName
        {
            get { return SerialPort.PortName; }
            set { SerialPort.PortName = value; }
        }

        public int BaudRate
        {
            get { return SerialPort.BaudRate; }
            set { SerialPort.BaudRate = value; }
        }

        public event EventHandler<GnssDataReceivedEventArgs> DataReceived;

        public event EventHandler PulseReceived;

        public event EventHandler<GnssDeviceErrorEventArgs> Error;

        public void Disable()
        {
            SerialPort.Disable();
            // Reports the open state read back from the port after the call, not a fixed false.
            RaiseIsEnabledChanged(IsEnabled);
        }

        public void Enable()
        {
            SerialPort.Enable(WhenDataReceived);
            RaiseIsEnabledChanged(IsEnabled);
        }

        public bool IsEnabled
        {
            get { return SerialPort.IsOpen; }
        }

        public event EventHandler<bool> IsEnabledChanged;

        public void SendCommand(string text)
        {
            SerialPort.Write(text);
        }

        public void SendCommand(byte[] data)
        {
            SerialPort.Write(data);
        }

        public override string ToString()
        {
            return $"PortName: {PortName}, BaudRate: {BaudRate}";
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Disable();
                if (SerialPort != null)
                {
                    // Handlers are detached before the port is disposed, so later pin or error
                    // events from it no longer reach this instance.
                    SerialPort.PinChanged -= WhenPinChanges;
                    SerialPort.ErrorReceived -= WhenErrorIsReceived;
                    SerialPort.Dispose();
                }
                // Disable has already raised IsEnabledChanged with the port's state, so listeners
                // receive two notifications during disposal, the last one always false.
                RaiseIsEnabledChanged(false);
            }
        }

        protected virtual void RaiseIsEnabledChanged(bool e)
        {
            var handler = IsEnabledChanged;
            handler?.Invoke(this, e);
        }

        protected virtual void RaisePulseReceived()
        {
            var handler = PulseReceived;
            handler?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseDataReceived(GnssDataReceivedEventArgs args)
        {
            var handler = DataReceived;
            handler?.Invoke(this, args);
        }

        private void RaiseError(GnssDeviceErrorEventArgs args)
        {
            var handler = Error;
            handler?.Invoke(this, args);
        }

        private void WhenDataReceived(byte[] data)
        {
            RaiseDataReceived(new GnssDataReceivedEventArgs(data));
        }

        private void WhenErrorIsReceived(object sender, JS.Common.IO.Ports.SerialPortErrorReceivedEventArgs e)
        {
            RaiseError(new GnssDeviceErrorEventArgs(new Exception(string.Format("GNSS serial error: {0} {1}", e.EventType, SerialPort.PortName)), false));
        }

        private void WhenPinChanges(object sender, JS.Common.IO.Ports.SerialPortPinChangedEventArgs e)
        {
            // Pin changes are ignored only when both the instance flag and the static flag are
            // off.
            if (!PulseEnabled && !IsPulseEnabled)
                return;

            if (e.EventType == JS.Common.IO.Ports.SerialPinChange.CDChanged)
            {
                // Prefers the carrier-detect state captured with the event and reads the live pin
                // only when the event carries none.
                var isHolding = e.CdHolding != null ? e.CdHolding.Value : SerialPort.CDHolding;
                // Only the edge where carrier detect drops counts as a pulse; rising edges are
                // ignored.
                if (!isHolding)
                {
                    // The first pulse always passes because _lastPulse starts at
                    // DateTime.MinValue. Example: a pulse at 0 ms is accepted and an edge at 500
                    // ms is rejected. The rejected edge also resets the timestamp, so an edge at
                    // 1200 ms (700 ms later) is rejected too, while one at 1500 ms is accepted.
                    if ((DateTime.UtcNow - _lastPulse).TotalMilliseconds < 900)
                    {
                        RaiseError(new GnssDeviceErrorEventArgs(new InvalidDataException("Pulse came too early to be considered a PPS signal"), false));
                        _lastPulse = DateTime.UtcNow;
                        return;
                    }

                    _lastPulse = DateTime.UtcNow;
                    RaisePulseReceived();
                }
            }
        }
    }
}
