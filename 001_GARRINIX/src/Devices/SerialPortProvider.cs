/*
 * Supplies serial ports built on System.IO.Ports.SerialPort that deliver received bytes to a
 * callback in one of two modes chosen at creation: the port's DataReceived event, or a chain of
 * asynchronous BaseStream reads started by Enable. In asynchronous mode, three consecutive read
 * failures switch the port to DataReceived events until the next Enable. Native error and
 * pin-change events are translated into the library's enums and raised again through events that
 * hide the base ones. One lock serialises opening, closing and each read's start and completion,
 * so reads from a closed or reopened port are dropped.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.IO.Ports;


namespace GARRINIX.Devices
{
    public class SerialPortProvider : JS.Common.IO.Ports.ISerialPortProvider
    {
        public JS.Common.IO.Ports.ISerialPort GetPort(bool useTraditionalEvents = false)
        {
            // Each call returns a new, unopened port.
            return new SerialPortWrapper(useTraditionalEvents);
        }

        public class SerialPortWrapper : SerialPort, JS.Common.IO.Ports.ISerialPort
        {
            /// <summary>
            /// The parameterised constructor chains here, so base events are subscribed on every
            /// construction path.
            /// </summary>
            public SerialPortWrapper()
            {
                base.ErrorReceived += WhenErrorReceived;
                base.PinChanged += WhenPinChanges;
            }

            public SerialPortWrapper(bool useTraditionalEvents) : this()
            {
                _useTraditionalEvents = useTraditionalEvents;
                // In event mode the handler is attached at once but has no callback until Enable
                // sets one, so bytes arriving before that are read and dropped.
                if (_useTraditionalEvents)
                    DataReceived += WhenDataReceived;
            }

            public string[] SerialPortNames
            {
                get { return GetPortNames(); }
            }
            
            public new event EventHandler<JS.Common.IO.Ports.SerialPortErrorReceivedEventArgs> ErrorReceived;
            
            public new event EventHandler<JS.Common.IO.Ports.SerialPortPinChangedEventArgs> PinChanged;

            public void Disable()
            {
                lock (_portLock)
                {
                    // Runs under the lock, so a pending read completion, which checks IsOpen under
                    // the same lock, sees the port closed and ends the read chain instead of
                    // calling back.
                    DtrEnable = false;
                    Close();
                }
            }

            public void Enable(Action<byte[]> callback)
            {
                lock (_portLock)
                {
                    Open();
                    DtrEnable = true;

                    if (_useTraditionalEvents)
                    {
                        _callback = callback;
                    }
                    else
                    {
                        // Removes any handler left by an earlier switch and resets the failure
                        // count, so each Enable in asynchronous mode starts again with stream
                        // reads.
                        DataReceived -= WhenDataReceived;
                        _readErrorCount = 0;
                        SetupReadCallback(callback);
                    }
                }
            }

            public void Write(byte[] data)
            {
                Write(data, 0, data.Length);
            }

            protected override void Dispose(bool disposing)
            {
                // Base disposal closes the port first; then _disposed stops pin events from being
                // forwarded and the handlers are removed.
                base.Dispose(disposing);
                if (disposing)
                {
                    _disposed = true;
                    base.ErrorReceived -= WhenErrorReceived;
                    base.PinChanged -= WhenPinChanges;
                    DataReceived -= WhenDataReceived;
                }
            }

            protected virtual void RaiseErrorReceived(JS.Common.IO.Ports.SerialPortErrorReceivedEventArgs e)
            {
                var handler = ErrorReceived;
                handler?.Invoke(this, e);
            }

            protected virtual void RaisePinChanged(JS.Common.IO.Ports.SerialPortPinChangedEventArgs e)
            {
                var handler = PinChanged;
                handler?.Invoke(this, e);
            }

            /// <summary>
            /// These explicit ISerialPort members forward to the inherited SerialPort members of
            /// the same names.
            /// </summary>
            System.IO.Stream JS.Common.IO.Ports.ISerialPort.BaseStream => BaseStream;

            int JS.Common.IO.Ports.ISerialPort.BaudRate
            {
                get => BaudRate;
                set => BaudRate = value;
            }

            bool JS.Common.IO.Ports.ISerialPort.BreakState => BreakState;

            bool JS.Common.IO.Ports.ISerialPort.CDHolding => CDHolding;

            bool JS.Common.IO.Ports.ISerialPort.IsOpen => IsOpen;

            string JS.Common.IO.Ports.ISerialPort.PortName
            {
                get => PortName;
                set => PortName = value;
            }

            /// <summary>
            /// The underlying write and close calls are synchronous, so these return tasks that are
            /// already complete.
            /// </summary>
            ValueTask JS.Common.IO.Ports.ISerialPort.Write(string text)
            {
                Write(text);
                return ValueTask.CompletedTask;
            }

            ValueTask JS.Common.IO.Ports.ISerialPort.Disable()
            {
                Disable();
                return ValueTask.CompletedTask;
            }

            void JS.Common.IO.Ports.ISerialPort.WriteLine(string data)
            {
                WriteLine(data);
            }

            /// <summary>
            /// Maps each System.IO.Ports error value to the library value of the same name; any
            /// other value throws ArgumentOutOfRangeException from inside WhenErrorReceived.
            /// </summary>
            private JS.Common.IO.Ports.SerialError ConvertErrorType(SerialError e)
            {
                switch (e)
                {
                    case SerialError.RXOver:
                        return JS.Common.IO.Ports.SerialError.RXOver;
                    case SerialError.Overrun:
                        return JS.Common.IO.Ports.SerialError.Overrun;
                    case SerialError.RXParity:
                        return JS.Common.IO.Ports.SerialError.RXParity;
                    case SerialError.Frame:
                        return JS.Common.IO.Ports.SerialError.Frame;
                    case SerialError.TXFull:
                        return JS.Common.IO.Ports.SerialError.TXFull;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(e), e, null);
                }
            }

            private JS.Common.IO.Ports.SerialPinChange ConvertPinType(SerialPinChange e)
            {
                switch (e)
                {
                    case SerialPinChange.CtsChanged:
                        return JS.Common.IO.Ports.SerialPinChange.CtsChanged;
                    case SerialPinChange.DsrChanged:
                        return JS.Common.IO.Ports.SerialPinChange.DsrChanged;
                    case SerialPinChange.CDChanged:
                        return JS.Common.IO.Ports.SerialPinChange.CDChanged;
                    case SerialPinChange.Ring:
                        return JS.Common.IO.Ports.SerialPinChange.Ring;
                    case SerialPinChange.Break:
                        return JS.Common.IO.Ports.SerialPinChange.Break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(e), e, null);
                }
            }

            private readonly bool _useTraditionalEvents;
            private Action<byte[]> _callback;
            /// <summary>
            /// Each read lands here and is then copied into a new array of exactly the bytes read,
            /// so callbacks never hold this shared buffer.
            /// </summary>
            private readonly byte[] _buffer = new byte[4096];
            private readonly object _portLock = new object();
            private bool _disposed;
            /// <summary>
            /// Counts consecutive asynchronous read failures; -1 marks that the port has switched
            /// to DataReceived events.
            /// </summary>
            private int _readErrorCount;

            private bool HandleReadError(Action<byte[]> callback, IOException exc)
            {
                Trace.WriteLine(exc.Message);
                RaiseErrorReceived(new JS.Common.IO.Ports.SerialPortErrorReceivedEventArgs(JS.Common.IO.Ports.SerialError.Unknown));
                if (_readErrorCount >= 0) _readErrorCount++;
                // The first two consecutive failures return false, so the caller retries the read;
                // the third (count 3) goes on to switch modes.
                if (_readErrorCount < 3)
                {
                    return false;
                }

                lock (_portLock)
                {
                    // Re-checked under the lock so that when two failing reads both pass the count
                    // check, only the first performs the switch and the other just ends its chain.
                    if (_readErrorCount < 0)
                    {
                        return true;
                    }

                    _readErrorCount = -1;
                    Trace.WriteLine($"Received too many read errors to maintain serial connection via async callbacks");
                    _callback = callback;
                    // From here data arrives through WhenDataReceived using the saved callback,
                    // and returning true tells the caller not to start another read.
                    DataReceived += WhenDataReceived;
                    return true;
                }

            }

            private void SetupReadCallback(Action<byte[]> callback)
            {
                // Declared before assignment so the lambda can call itself, chaining each read
                // after the previous one completes.
                Action kickoffRead = null;
                kickoffRead = () =>
                {
                    lock (_portLock)
                    {
                        // A closed port ends the chain; only a later Enable starts a new one.
                        if (!IsOpen) return;
                        try
                        {
                            var stream = BaseStream;
                            stream.BeginRead(_buffer, 0, _buffer.Length, ar =>
                            {
                                try
                                {
                                    byte[] copyBuf;
                                    lock (_portLock)
                                    {
                                        // A completion is dropped if the port has closed, or was
                                        // reopened with a new BaseStream, because its read was
                                        // begun on a stream that is no longer current.
                                        if (!IsOpen || BaseStream != stream)
                                        {
                                            return;
                                        }

                                        var bytesRead = BaseStream.EndRead(ar);
                                        copyBuf = new byte[bytesRead];
                                        // Copying inside the lock frees _buffer for the next read,
                                        // while the callback runs outside the lock so a slow
                                        // consumer does not hold up Disable.
                                        Buffer.BlockCopy(_buffer, 0, copyBuf, 0, bytesRead);
                                    }
                                    callback(copyBuf);
                                    // A successful delivery resets the count, so only consecutive
                                    // failures lead to the switch.
                                    _readErrorCount = 0;
                                }
                                catch (IOException e)
                                {
                                    if (HandleReadError(callback, e)) return;
                                }

                                kickoffRead();
                            }, null);
                        }
                        catch (IOException e)
                        {
                            // When BeginRead itself throws, the chain either ends after a switch
                            // or retries at once.
                            if (HandleReadError(callback, e))
                                Trace.WriteLine("Failed to begin read on serial port base stream");
                            else
                                kickoffRead();
                        }
                    }
                };
                kickoffRead();
            }

            private void WhenDataReceived(object sender, SerialDataReceivedEventArgs e)
            {
                byte[] newBuffer = null;
                try
                {
                    // Reads at most 4096 bytes per event, and anything beyond stays in the port's
                    // buffer. Example: with 5000 bytes pending, 4096 are read and 904 remain.
                    var n = Read(_buffer, 0, Math.Min(BytesToRead, _buffer.Length));
                    if (_callback != null)
                    {
                        newBuffer = new byte[n];
                        for (var i = 0; i < n; i++)
                        {
                            newBuffer[i] = _buffer[i];
                        }
                    }
                }
                catch (Exception)
                {
                    RaiseErrorReceived(new JS.Common.IO.Ports.SerialPortErrorReceivedEventArgs(JS.Common.IO.Ports.SerialError.Unknown));
                }
                // After a read error newBuffer stays null, so the callback is skipped for that
                // event.
                if (_callback != null && newBuffer != null)
                    _callback(newBuffer);
            }

            private void WhenErrorReceived(object sender, SerialErrorReceivedEventArgs e)
            {
                Trace.WriteLine(e.EventType);
                RaiseErrorReceived(new JS.Common.IO.Ports.SerialPortErrorReceivedEventArgs(ConvertErrorType(e.EventType)));
            }

            private void WhenPinChanges(object sender, SerialPinChangedEventArgs e)
            {
                // Reading the holding pins needs an open port, so events after close or disposal
                // are skipped, and exceptions from a port failing mid-read become Unknown errors.
                if (_disposed || !IsOpen) return;
                try
                {
                    RaisePinChanged(new JS.Common.IO.Ports.SerialPortPinChangedEventArgs(ConvertPinType(e.EventType), CDHolding, CtsHolding, DsrHolding));
                }
                catch (IOException)
                {
                    RaiseErrorReceived(new JS.Common.IO.Ports.SerialPortErrorReceivedEventArgs(JS.Common.IO.Ports.SerialError.Unknown));
                }
                catch (InvalidOperationException)
                {
                    RaiseErrorReceived(new JS.Common.IO.Ports.SerialPortErrorReceivedEventArgs(JS.Common.IO.Ports.SerialError.Unknown));
                }
            }
        }
    }
}
