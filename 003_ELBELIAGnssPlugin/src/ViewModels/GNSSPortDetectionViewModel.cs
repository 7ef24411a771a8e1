using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core;
using JS.Common.IO.Ports;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using DorneBex.Mvvm;

namespace ELBELIA.Gnss.Plugin.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class GNSSPortDetectionViewModel : ScreenViewModel<GNSSPortDetectionMessage>
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ISerialPortProvider _serialPortProvider;

    private CancellationTokenSource? _cts;
    private Task? _detectionTask;

    [ObservableProperty]
    private IList<ComPortViewModel> _comPorts;

    /// <summary>
    /// Initializes a new instance of the
    /// <see cref= "GNSSPortDetectionViewModel"/> class.
    /// </summary>
    public GNSSPortDetectionViewModel(ISerialPortProvider serialPortProvider, ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        _serialPortProvider = serialPortProvider ?? throw new ArgumentNullException(nameof(serialPortProvider));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    /// <summary>
    /// Shows the GNSS port detection screen.
    /// </summary>
    /// <returns>The message instance.</returns>
    public static async Task<GNSSPortDetectionMessage> Show()
    {
        GNSSPortDetectionMessage message = new();

        await message.Show();

        return message;
    }

    /// <summary>
    /// Obtains parsed port address from the provided PNP ID, and/or port name.
    /// </summary>
    /// <param name="pnpId">PNP ID of the port.</param>
    /// <param name="port">Port name.</param>
    /// <returns>The parsed port address.</returns>
    [Localizable(false)]
    private static string? GetAddress(string? pnpId, string? port)
    {
        if (!string.IsNullOrWhiteSpace(pnpId) && pnpId.Contains("BTHENUM"))
        {
            // NMEA port (out)
            int addrEnd = pnpId.IndexOf("_C", StringComparison.Ordinal);
            // The 12 characters just before the first "_C" are taken as the address. When "_C" is
            // missing, IndexOf gives -1 and this test fails, so the search falls through to the
            // last '&'.
            if (addrEnd - 12 >= 0 && pnpId.Length > 12)
            {
                // this is old mechanism based on... something. Requires failsafe
                return pnpId.Substring(addrEnd - 12, 12);
            }

            addrEnd = pnpId.LastIndexOf('&');

            // failsafe for above
            if (pnpId.Length >= addrEnd + 1 + 12)
            {
                // When there is no '&', addrEnd is -1 and the 12 characters are read from the
                // start of the ID.
                return pnpId.Substring(addrEnd + 1, 12);
            }

            // still can't find!
            return null;
        }

        // Ports that are not Bluetooth use their port name as their address.
        return port;
    }

    /// <inheritdoc />
    public override async Task OnAppeared(GNSSPortDetectionMessage message)
    {
        await base.OnAppeared(message);

        await Refresh();
    }

    private bool CanRefresh()
    {
        // Refresh stays disabled until ComPorts exists and no port is still being probed.
        return ComPorts?.All(port => !port.IsBusy) ?? false;
    }

    private bool CanSelectOk()
    {
        // OK needs a selected port that is no longer busy, has shown NMEA data and is still
        // available.
        var selected = ComPorts?.FirstOrDefault(p => p.IsSelected && !p.IsBusy);

        return selected is { FoundNmea: true, IsAvailable: true };
    }

    private async Task CancelAndAwaitDetection()
    {
        // With no _cts, nothing has been started or everything has already been torn down, so this
        // call can safely be repeated.
        if (_cts is not null)
        {
            await _cts.CancelAsync();

            if (_detectionTask is not null)
            {
                try
                {
                    await _detectionTask;
                }
                catch (OperationCanceledException)
                {
                }
            }

            // The source is disposed only after the task has finished, so no probe is still
            // holding the token.
            _cts.Dispose();
            _cts = null;
            _detectionTask = null;
        }
    }

    /// <summary>
    /// Command for closing this screen. As it says on the tin.
    /// </summary>
    [RelayCommand]
    private async Task Close()
    {
        await CancelAndAwaitDetection();
        await Message.TryHide();
    }

    /// <summary>
    /// Gets the command for selecting a GNSS port from the enumerated ports.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectOk))]
    private async Task Ok()
    {
        // The selection is read before cancelling, because cancellation may change the port view
        // models.
        var selected = ComPorts.FirstOrDefault(p => p.IsSelected);
        int? selectedBaudRate = selected?.BaudRate;
        string? selectedPortName = selected?.PortName;

        await CancelAndAwaitDetection();
        await Message.TryHide(m =>
        {
            // The message keeps its existing port name and baud rate for any value that was not
            // captured.
            if (selectedPortName is not null)
            {
                m.PortName = selectedPortName;
            }

            if (selectedBaudRate is not null)
            {
                m.BaudRate = selectedBaudRate.Value;
            }
        });
    }

    private sealed class SerialPortData
    {
        public string? Address { get; set; }

        public bool IsBluetoothSerial { get; set; }

        public DateTime LastRefresh { get; set; }

        public string? PortName { get; set; }
    }

    [Localizable(false)]
    private Dictionary<string, SerialPortData> QuerySerialPortInfo()
    {
        var info = new Dictionary<string, SerialPortData>();

        // fetch all COM/serial ports ... our best option is WMI :(
        const string wmiQuery = "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\"";
        using var searcher = new ManagementObjectSearcher(@"root\CIMV2", wmiQuery);
        using var pnpEntities = searcher.Get();

        foreach (var obj in pnpEntities)
        {
            using var mo = (ManagementObject)obj;
            string caption = mo.GetPropertyValue("Caption").ToString()!;

            // split the (COMXX) portion from the rest of the caption
            int index = caption.IndexOf('(') + 1;
            string? portName;
            if (index > 0)
            {
                int length = caption.IndexOf(')') - index;
                portName = caption.Substring(index, length);
            }
            else
            {
                // no brackets? use deviceID... if it's there?!
                portName = mo.GetPropertyValue("DeviceID").ToString()!;
            }

            // This check is case-sensitive, so lower-case names are dropped here before the later
            // upper-case check ever sees them.
            if (!portName.Contains("COM"))
            {
                // failsafe for port name parsing bugs
                portName = null;
                continue;
            }

            // Now we need to determine whether this is a USB or Bluetooth port, and if Bluetooth, the address
            string pnpId = mo.GetPropertyValue("PNPDeviceID").ToString()!; // PNP ID looks like: BTHENUM\ or USB\

            bool isBluetooth = false;
            // Devices that the Bluetooth stack enumerates have PNP IDs that begin with BTHENUM.
            // Other devices count as Bluetooth only when their Name, Description or Caption
            // mentions it, in any letter case.
            if (pnpId.Contains("BTHENUM"))
            {
                isBluetooth = true;
            }
            else
            {
                foreach (var property in mo.Properties)
                {
                    string propertyName = property.Name;
                    if (propertyName == "Name" || propertyName == "Description" || propertyName == "Caption")
                    {
                        string v = mo.GetPropertyValue(property.Name).ToString()!;
                        if (v.Contains("bluetooth", StringComparison.CurrentCultureIgnoreCase))
                        {
                            isBluetooth = true;
                            break;
                        }
                    }
                }
            }

            // standardized check to ensure that portName is valid
            if (string.IsNullOrEmpty(portName) || !portName.ToUpperInvariant().Contains("COM"))
            {
                // ignore device
                Logger.LogWarning("Port '{Port}' was not a valid name", portName);
                continue;
            }

            var data = new SerialPortData
            {
                LastRefresh = DateTime.Now,
                PortName = portName,
                IsBluetoothSerial = isBluetooth,
                Address = GetAddress(pnpId, portName),
            };

            // The PNP ID is the key. Add throws if WMI returns the same ID twice.
            info.Add(pnpId, data);
        }

        return info;
    }

    /// <summary>
    /// Initiates to detection process to detect available ports and available Nmea data.
    /// </summary>
    /// <returns>A task representing the asynchronous operation.</returns>
    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task Refresh()
    {
        // A running detection is cancelled and awaited before a new token source is made, so no
        // two detection runs ever share ComPorts or _cts.
        await CancelAndAwaitDetection();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        string[] names = SerialPort.GetPortNames();
        var portInfo = QuerySerialPortInfo();

        // The ports come from SerialPort.GetPortNames; WMI only supplies the Bluetooth flag. A
        // port that WMI did not list counts as not Bluetooth.
        ComPorts = names
            .Select(port => new ComPortViewModel(
                port,
                portInfo.Values.FirstOrDefault(n => n.PortName == port)?.IsBluetoothSerial ?? false,
                this,
                _serialPortProvider,
                _loggerFactory.CreateLogger<ComPortViewModel>()))
            .ToList();

        // One semaphore is shared by every port probe, so probes that take it run one at a time,
        // even though the ports themselves are walked in parallel.
        var locker = new SemaphoreSlim(1, 1);
        _detectionTask = Parallel.ForEachAsync(ComPorts, ct, async (p, ct) =>
        {
            await p.DetectAsync(locker, ct);
        });

        // Detection runs through the ContinueWith task, so CancelAndAwaitDetection waits for the
        // semaphore to be disposed and OK to be re-evaluated before it disposes _cts. A cancelled
        // ForEachAsync leaves this continuation completing normally, so no
        // OperationCanceledException reaches the awaiter on that path.
        _detectionTask = _detectionTask.ContinueWith(
            _ =>
            {
                locker.Dispose();
                OkCommand.InvalidateCanExecute();
            },
            TaskScheduler.Default);
    }
}
