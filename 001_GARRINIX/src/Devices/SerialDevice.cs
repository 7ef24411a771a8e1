namespace GARRINIX.Devices
{
    using System;
    using System.IO;
    using System.IO.Ports;

    /// <summary>
    /// A serial device receiving and sending data over serial port.
    /// </summary>
    public class SerialDevice : IDisposable, IGnssDataProvider
    {
        #region Fields

        /// <summary>
        /// Buffer for reading data from the serial port baseStream.
        /// </summary>
        private readonly byte[] _buffer = new byte[2048];

        /// <summary>
        /// An object used for lock when accessing the serial port
        /// </summary>
        private readonly object _portLock = new object();

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SerialDevice"/> class.
        /// </summary>
        /// <param name="port">
        /// The port.
        /// </param>
        public SerialDevice(string port)
            : this(port, DefaultBaudRate, DefaultParity, DefaultDataBits, DefaultStopBits)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerialDevice"/> class.
        /// </summary>
        /// <param name="port">
        /// The port.
        /// </param>
        /// <param name="baudRate">
        /// The baud rate.
        /// </param>
        public SerialDevice(string port, int baudRate)
            : this(port, baudRate, DefaultParity, DefaultDataBits, DefaultStopBits)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerialDevice"/> class.
        /// </summary>
        /// <param name="port">
        /// The port.
        /// </param>
        /// <param name="baudRate">
        /// The baud rate.
        /// </param>
        /// <param name="parity">
        /// The parity.
        /// </param>
        /// <param name="dataBits">
        /// The data bits.
        /// </param>
        /// <param name="stopBits">
        /// The stop bits.
        /// </param>
        public SerialDevice(string port, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            // A read times out after 2000 ms, and DataReceived fires only after 20 bytes; reading
            // here is done through BaseStream instead.
            this.SerialPort = new SerialPort(port, baudRate, parity, dataBits, stopBits)
                                  {
                                      DtrEnable = true, 
                                      ReadTimeout = 2000, // millis 
                                      ReceivedBytesThreshold = 20
                                  };

            // These handlers are removed again in Dispose so the port does not keep this device
            // alive.
            this.SerialPort.ErrorReceived += this.WhenErrorIsReceived;
            this.SerialPort.PinChanged += this.WhenPinChanges;
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Occurs when [data received].
        /// </summary>
        public event EventHandler<GnssDataReceivedEventArgs> DataReceived;

        /// <summary>
        /// Occurs when a pulse is received (not valid if ReportPulse is set to false)
        /// </summary>
        public event EventHandler PulseReceived;

        /// <summary>
        /// Occurs when an error occurs communicating with the port
        /// </summary>
        public event EventHandler<GnssDeviceErrorEventArgs> Error;

        /// <summary>
        /// Occurs when [is enabled changed].
        /// </summary>
        public event EventHandler<bool> IsEnabledChanged;

        /// <summary>
        /// Occurs when [proprietary data received].
        /// </summary>
        public event EventHandler<GnssDataReceivedEventArgs> ProprietaryDataReceived;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the baud rate.
        /// </summary>
        public int BaudRate
        {
            get
            {
                return this.SerialPort.BaudRate;
            }

            set
            {
                this.SerialPort.BaudRate = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the port to connect to.
        /// </summary>
        public string PortName
        {
            get
            {
                return this.SerialPort.PortName;
            }

            set
            {
                this.SerialPort.PortName = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to report pulse received events
        /// </summary>
        public bool PulseEnabled { get; set; }

        /// <summary>
        /// Gets the serial port that has been opened to talk with the device.
        /// </summary>
        public SerialPort SerialPort { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="SerialDevice"/> is enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsEnabled
        {
            get
            {
                lock (this._portLock)
                {
                    return this.SerialPort.IsOpen;
                }
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disables the device.
        /// </summary>
        public void Disable()
        {
            lock (this._portLock)
            {
                if (this.SerialPort != null)
                {
                    this.SerialPort.Close();
                }
            }

            this.RaiseIsEnabledChanged(false);
        }

        /// <summary>
        /// Enables the device
        /// </summary>
        public void Enable()
        {
            lock (this._portLock)
            {
                if (this.SerialPort != null)
                {
                    // The read loop is started only after Open succeeds; if Open throws, no read
                    // is started.
                    this.SerialPort.Open();
                    this.SetupReadCallback();
                }
            }

            this.RaiseIsEnabledChanged(true);
        }

        /// <summary>
        /// Sends the specified command.
        /// </summary>
        /// <param name="text">
        /// The command.
        /// </param>
        public void SendCommand(string text)
        {
            lock (this._portLock)
            {
                this.SerialPort.Write(text);
            }
        }

        /// <summary>
        /// Sends the specified command.
        /// </summary>
        /// <param name="data">
        /// The command.
        /// </param>
        public void SendCommand(byte[] data)
        {
            lock (this._portLock)
            {
                this.SerialPort.Write(data, 0, data.Length);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Disable();

                lock (this._portLock)
                {
                    if (this.SerialPort != null)
                    {
                        this.SerialPort.PinChanged -= this.WhenPinChanges;
                        this.SerialPort.ErrorReceived -= this.WhenErrorIsReceived;

                        // release any managed resources
                        this.SerialPort.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Raises the pulse received.
        /// </summary>
        protected virtual void RaisePulseReceived()
        {
            var pulseReceived = this.PulseReceived;
            if (pulseReceived != null)
            {
                pulseReceived(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raises the data received.
        /// </summary>
        /// <param name="args">
        /// The args.
        /// </param>
        private void RaiseDataReceived(GnssDataReceivedEventArgs args)
        {
            var dataReceived = this.DataReceived;
            if (dataReceived != null)
            {
                dataReceived(this, args);
            }
        }

        /// <summary>
        /// Raises the is enabled changed.
        /// </summary>
        /// <param name="enabled">
        /// The enabled state.
        /// </param>
        private void RaiseIsEnabledChanged(bool enabled)
        {
            var isEnabledChanged = this.IsEnabledChanged;
            if (isEnabledChanged != null)
            {
                isEnabledChanged(this, enabled);
            }
        }

        /// <summary>
        /// Raises the error.
        /// </summary>
        /// <param name="args">
        /// The args.
        /// </param>
        private void RaiseError(GnssDeviceErrorEventArgs args)
        {
            var error = this.Error;
            if (error != null)
            {
                error(this, args);
            }
        }

        /// <summary>
        /// Setups the read callback.
        /// </summary>
        private void SetupReadCallback()
        {
            Action kickoffRead = null;
            kickoffRead = delegate
                              {
                                  lock (this._portLock)
                                  {
                                      // Stops the loop once the port is closed, so Disable ends
                                      // reading with no separate flag.
                                      if (!this.SerialPort.IsOpen)
                                      {
                                          return;
                                      }

                                      try
                                      {
                                          var stream = this.SerialPort.BaseStream;
                                          stream.BeginRead(
                                              this._buffer,
                                              0,
                                              this._buffer.Length,
                                              delegate(IAsyncResult ar)
                                                  {
                                                      try
                                                      {
                                                          byte[] copy;
                                                          lock (this._portLock)
                                                          {
                                                              if (!this.SerialPort.IsOpen || this.SerialPort.BaseStream != stream)
                                                              {
                                                                  // dont handle events...
                                                                  return;
                                                              }

                                                              // The read is completed and copied under the lock
                                                              // because the shared 2048-byte buffer is reused by
                                                              // the next read.
                                                              var read = this.SerialPort.BaseStream.EndRead(ar);
                                                              copy = new byte[read];
                                                              Buffer.BlockCopy(this._buffer, 0, copy, 0, read);
                                                          }

                                                          // The event is raised outside the lock so handlers
                                                          // that send commands or check IsEnabled do not block
                                                          // the port.
                                                          this.RaiseDataReceived(new GnssDataReceivedEventArgs(copy));
                                                      }
                                                      catch (IOException e)
                                                      {
                                                          this.RaiseError(new GnssDeviceErrorEventArgs(e, false));

                                                          // eat this error, we don't really care that we're missing stuff
                                                      }

                                                      // The next read is started even after an
                                                      // IOException, so reading continues until the port
                                                      // closes.
                                                      kickoffRead();
                                                  },
                                              null);
                                          return;
                                      }
                                      catch (IOException e)
                                      {
                                          // A failure to start a read ends the loop; the true flag
                                          // marks this error apart from the per-read errors.
                                          this.RaiseError(new GnssDeviceErrorEventArgs(e, true));
                                          return;
                                      }
                                  }
                              };

            kickoffRead();
        }

        /// <summary>
        /// The when error is received.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The error
        /// </param>
        private void WhenErrorIsReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            this.RaiseError(new GnssDeviceErrorEventArgs(new Exception(string.Format("GNSS serial error: {0}", e.EventType)), false));
        }

        /// <summary>
        /// Whens the pin changes.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The pin change.
        /// </param>
        private void WhenPinChanges(object sender, SerialPinChangedEventArgs e)
        {
            if (!this.PulseEnabled)
            {
                return;
            }

            // Only a rising carrier detect counts as a pulse.
            if (e.EventType == SerialPinChange.CDChanged && SerialPort.CDHolding)
            {
                // quick check for 900ms since the last check.
                if ((DateTime.UtcNow - this._lastPulse).TotalMilliseconds < 900)
                {
                    this.RaiseError(
                        new GnssDeviceErrorEventArgs(
                            new InvalidDataException("Pulse came too early to be considered a PPS signal"), false));

                    this._lastPulse = DateTime.UtcNow;
                    return;
                }

                this._lastPulse = DateTime.UtcNow;

                this.RaisePulseReceived();
            }
        }

        #endregion

        private const int DefaultBaudRate = 4800;

        private const int DefaultDataBits = 8;

        private const Parity DefaultParity = Parity.None;

        private const StopBits DefaultStopBits = StopBits.One;

        /// <summary>
        /// The last time the pulse was checked.
        /// </summary>
        private DateTime _lastPulse;
    }
}
