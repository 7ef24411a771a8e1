/*
 * Probes one serial port for GNSS NMEA output by trying baud rates in turn, and reports the result
 * through observable properties that a parent port-detection view model reads. DetectAsync runs
 * the probe on a thread-pool task. For each rate, TryDiscover opens the port under a shared
 * semaphore with this object as the data receiver, then waits on a reset event that ReceiveData
 * sets once "$G" appears in the buffered text. The StringBuilder and the event are shared by the
 * serial callback and the waiting probe, so the event is reset before each port is enabled. Select
 * and the change hooks keep the parent's single selection and its command states in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Gnss.Plugin.Properties;
using JS.Common.IO.Ports;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using AsyncAwaitBestPractices;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
    public partial class ComPortViewModel: ViewModelBase, ISerialDataReceiver
    {
        /// <summary>
        /// Candidate rates in ascending order. A Bluetooth port is tried only at the first entry,
        /// 4800; other ports go through the list until a hit or cancellation.
        /// </summary>
        readonly List<int> _baudRates;
        readonly bool _isBluetooth;
        readonly GNSSPortDetectionViewModel _parent;
        readonly ISerialPortProvider _serialPortProvider;
        /// <summary>
        /// Holds text received since the last line break, across chunks. It is cleared when
        /// DetectAsync starts, when a line break arrives, and after a rate that found nothing.
        /// </summary>
        readonly StringBuilder _builder = new();
        /// <summary>
        /// Starts unset. TryDiscover resets it before enabling a port and then waits on it, and
        /// ReceiveData sets it.
        /// </summary>
        readonly ManualResetEventSlim _resetEvent = new(false);
        [ObservableProperty] int _baudRate;
        [ObservableProperty] bool _detectionFailed;
        [ObservableProperty] bool _foundNmea;
        [ObservableProperty] bool _isAvailable;
        [ObservableProperty] bool _isBusy;
        [ObservableProperty] bool _isSelected;
        [ObservableProperty] string _statusMessage;
        

        public ComPortViewModel(string port, bool isBluetooth, GNSSPortDetectionViewModel parent, ISerialPortProvider serialPortProvider, ILogger<ComPortViewModel> logger) : base(logger)
        {
            PortName = port;
            _isBluetooth = isBluetooth;
            _parent = parent;
            _serialPortProvider = serialPortProvider ?? throw new ArgumentNullException(nameof(serialPortProvider));
            _baudRates = [4800, 9600, 14400, 19200, 28800, 38400, 57600, 115200];
        }

        public string PortName { get; }
        /// <summary>
        /// Called by the serial port for each incoming chunk. The bytes are decoded as ASCII and
        /// appended to the shared buffer before any check runs.
        /// </summary>
        public void ReceiveData(Span<byte> data)
        {
            string str = Encoding.ASCII.GetString(data);
            _builder.Append(str);
            
            Logger.LogDebug("Data received {0} - {1}: {2}", PortName, BaudRate, str);

            string result = _builder.ToString();
            // Any GNSS talker counts ($GP, $GN, $GL, $GA, $GB), not only GPS: multi-constellation receivers
            // send $GN. The check runs over the whole buffer, not just this chunk, so a "$G" split across
            // two reads still signals the waiting TryDiscover.
            if (result.Contains("$G"))
                _resetEvent.Set();

            // The "$G" check runs first, so a line that holds "$G" signals the event before the
            // buffer is cleared here. Clearing on every line break stops the buffer from growing
            // without limit.
            if (result.Contains(Environment.NewLine))
            {
                Logger.LogInformation("Found data on port {Port} at baud {BaudRate}. NMEA not yet determined. Data [{Data}]", PortName, BaudRate, str);
                _builder.Clear();
            }
        }

        /// <summary>
        /// The finally block resets IsBusy even when the probe throws or is cancelled. The locker
        /// is passed on to TryDiscover, so callers that share it enable their ports one at a time.
        /// </summary>
        public async Task DetectAsync(SemaphoreSlim locker, CancellationToken cancellationToken)
        {
            try
            {
                IsBusy = true;
                FoundNmea = false;
                DetectionFailed = false;
                Logger.LogInformation("Detecting GNSS data on port {Port}", PortName);
                _builder.Clear();

                await Task.Run(async () =>
                {
                    if (_isBluetooth)
                    {
                        if (await TryDiscover(locker, _baudRates.First(), cancellationToken))
                            FoundNmea = true;
                    }
                    else
                    {
                        foreach (int baudRate in _baudRates)
                        {
                            if (cancellationToken.IsCancellationRequested)
                                break;
                        
                            if (await TryDiscover(locker, baudRate, cancellationToken))
                            {
                                FoundNmea = true;
                                break;
                            }
                        }
                    }

                    // A loop stopped by cancellation before any hit also ends here and marks the
                    // port as failed.
                    if (!FoundNmea)
                    {
                        StatusMessage = Resources.FAILED___No_NMEA_strings_detected;
                        DetectionFailed = true;
                    }
                }, cancellationToken);

                // Command states are re-evaluated after the probe because FoundNmea and IsSelected
                // may have changed. This is skipped when the task throws.
                _parent.OkCommand.InvalidateCanExecute();
                SelectCommand.InvalidateCanExecute();
            }
            finally
            {
                IsBusy = false;
            }
        }
        
        [RelayCommand]
        void Select()
        {
            // Clears the selection on every sibling, this port included, and then sets this one,
            // so at most one port stays selected.
            _parent.ComPorts.ForEach(port => port.IsSelected = false);
            IsSelected = true;
        }
        /// <summary>
        /// Returns true when "$G" is seen at baudRate. Setting the BaudRate property lets
        /// ReceiveData log the rate in use. Each attempt gets a fresh port from the provider, and
        /// the finally block disposes it.
        /// </summary>
        async Task<bool> TryDiscover(SemaphoreSlim locker, int baudRate, CancellationToken cancellationToken)
        {
            ISerialPort serialPort = _serialPortProvider.GetPort(false);
            Exception? exception = null;
            bool foundNmea = false;

            try
            {
                serialPort.PortName = PortName;
                serialPort.BaudRate = BaudRate = baudRate;
                
                _resetEvent.Reset();
                try
                {
                    // Only enabling the port holds the locker; the waits below do not.
                    using (await locker.WaitAsyncAsDisposable())
                    {
                        await serialPort.Enable(this);
                        IsAvailable = true;
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                }

                if (exception != null)
                {
                    IsAvailable = false;
                    this.StatusMessage = exception.Message;

                    // For any other exception, the port is disabled before returning; an
                    // UnauthorizedAccessException skips that step. A failure to disable overwrites
                    // the enable error in StatusMessage.
                    if (exception is not (UnauthorizedAccessException ))
                    {
                        try
                        {
                            await serialPort.Disable();
                        }
                        catch (Exception e)
                        {
                            this.StatusMessage = e.Message;
                        }
                    }

                    return false;
                }

                try
                {
                    // The first wait is 500 ms; it returns early once ReceiveData has seen "$G"
                    // and set the event, and a cancelled token throws OperationCanceledException,
                    // which returns false below.
                    if (_resetEvent.Wait(500, cancellationToken))
                    {
                        StatusMessage = string.Format(Resources.SUCCESS___NMEA_found_at__0__baud, baudRate);
                        FoundNmea = true;
                        // This port is selected automatically only when no sibling is selected
                        // yet, so the first port that finds NMEA becomes the default.
                        if (!_parent.ComPorts.Any(p => p.IsSelected))
                            IsSelected = true;
                        
                        Logger.LogInformation("Found GNSS data on port {Port} at {Baud} baud", PortName, BaudRate);
                        foundNmea = true;
                    }
                    else
                    {
                        // An empty buffer means no partial line is pending. Either nothing
                        // arrived, or every line received so far ended without "$G" and was
                        // cleared.
                        if (_builder.Length == 0)
                        {
                            StatusMessage = string.Format(Resources.No_NMEA_detected_at__0__baud, baudRate);
                        }
                        else if (_builder.Length > 0)
                        {
                            // Data arrived but no "$G" yet, so this allows a further 600 ms, 1100
                            // ms in all, for a sentence split across chunks to finish. The line
                            // after it also checks the buffer text directly.
                            bool signalFound = _resetEvent.Wait(600, cancellationToken);
                            if (!signalFound && !_builder.ToString().Contains("$G"))
                            {
                                StatusMessage = string.Format(Resources.No_NMEA_detected_at__0__baud, baudRate);
                            }
                            else
                            {
                                StatusMessage = string.Format(Resources.SUCCESS___NMEA_found_at__0__baud, baudRate);
                                FoundNmea = true;
                                foundNmea = true;
                                if (!_parent.ComPorts.Any(p => p.IsSelected))
                                    IsSelected = true;
                        
                                Logger.LogInformation("Found GNSS data on port {Port} at {Baud} baud", PortName, BaudRate);
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation in either wait returns false after the finally block disposes
                    // the port, skipping the pause and the buffer clear.
                    return false;
                }
            }
            finally
            {
                if (serialPort != null)
                {
                    await serialPort.DisposeAsync();
                }
            }

            // After a miss, waits 250 ms and then clears the buffer before the next rate. If the
            // token is cancelled, Task.Delay throws out through DetectAsync, whose finally still
            // clears IsBusy.
            if (!foundNmea)
            {
                await Task.Delay(250, cancellationToken);
                _builder.Clear();
            }
            
            return foundNmea;
        }
        
        /// <summary>
        /// The busy state drives whether RefreshCommand can run, and the selection drives whether
        /// OkCommand can run.
        /// </summary>
        partial void OnIsBusyChanged(bool value) => _parent.RefreshCommand.InvalidateCanExecute();
        partial void OnIsSelectedChanged(bool value) => _parent.OkCommand.InvalidateCanExecute();
    }
}
