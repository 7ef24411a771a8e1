// The screens and the emulator control: the GNSS plugin's screen view models, each made by the view-model locator of
// the plugin's container (as the host and the plugin's own screens make them), on the emulator.
using System.Collections.Concurrent;
using System.Text;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Navigation;
using ELBELIA.Gnss.Plugin;
using ELBELIA.Gnss.Plugin.ViewModels;
using ELBELIA.Gnss.Plugin.Views;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Embedded.Tests.Gnss;

[Collection(GnssCollection.Name)]
public sealed class ScreensTests
{
    private static readonly GnssPosition Start = new(41.751367, -111.811878, 1400);

    private static IServiceProvider PluginServices(GnssPluginHost host) => host.Host.FindPlugin<GnssAttachmentPluginCreator>()!.Services!;

    private static T ViewModel<T>(GnssPluginHost host) where T : class =>
        PluginServices(host).GetRequiredService<IViewModelLocator>().GetViewModel<T>();

    [Fact]
    public async Task HarvestAbLineCaptureSetupPages_StepOrderFailureValidityAndDimensions()
    {
        await using var host = await GnssPluginHost.Load();
        // The setup screen's own view model builds the four page views in its constructor (WPF); the pages are built
        // by the locator as it builds them, and walked as its MoveNext/MovePrevious walk them.
        var e = Assert.Throws<FileNotFoundException>(() =>
            new HarvestAbLineCaptureSetupViewModel(host.Host.Maps.MapAccess.CachedStorage, host.Host.ViewFactory, PluginServices(host).GetRequiredService<IViewModelLocator>()));
        Assert.StartsWith("Could not load file or assembly 'Presentation", e.Message);
        var step1 = ViewModel<HarvestAbLineCaptureSetupStep1ViewModel>(host);
        var step2 = ViewModel<HarvestAbLineCaptureSetupStep2ViewModel>(host);
        var step3 = ViewModel<HarvestAbLineCaptureSetupStep3ViewModel>(host);
        var failure = ViewModel<HarvestAbLineCaptureSetupFailureViewModel>(host);

        // Step 1: capture on by default → step 2; a horizontal (mark pattern) navigation → failure; capture off → done.
        step1.NavigationDirection = NavigationDirection.MarkPatternA;
        Assert.Equal(HarvestAbLineCaptureSetupStep.Failure, step1.GetNextStep());
        Assert.Equal("Warning. Cannot capture AB line with horizontal navigator pattern.", step1.ErrorMessage);
        failure.PreviousStep = step1.Step;
        Assert.Equal((false, true, HarvestAbLineCaptureSetupStep.Step1), (failure.CanMoveNext, failure.CanMovePrevious, failure.GetPreviousStep()));
        step1.NavigationDirection = NavigationDirection.Increasing;
        Assert.Equal(HarvestAbLineCaptureSetupStep.Step2, step1.GetNextStep());
        step1.CaptureAbLineInHarvest = false;
        Assert.Equal(HarvestAbLineCaptureSetupStep.NoStep, step1.GetNextStep());
        Assert.False(step1.CanMovePrevious);

        // Step 2 shows the map's dimensions in display units; valid only with all four above zero.
        await host.Host.CreateAndActivateMap("harvest", 2, 2);
        step2.SetPlotDimensions(await host.Host.Maps.MapAccess.Storage.GetPlotDimensions());
        Assert.Equal((45.72, 6.096, 76.2, 2), (step2.AlleyLength, step2.PlotLength, step2.RowWidth, step2.RowsPerPlot));
        var validity = 0;
        step2.ValidityChanged += (_, _) => validity++;
        step2.RowsPerPlot = 0;
        Assert.Equal((1, false, (PlotDimension?)null), (validity, step2.IsValid, step2.GetPlotDimensions()));
        (step2.RowsPerPlot, step2.RowWidth, step2.AlleyLength) = (2, 76.2, 100);
        Assert.True(step2.CanMoveNext);
        Assert.Equal((HarvestAbLineCaptureSetupStep.Step3, HarvestAbLineCaptureSetupStep.Step1), (step2.GetNextStep(), step2.GetPreviousStep()));
        // What SaveFieldDimensions writes to the map comes from here, in metres.
        var d = step2.GetPlotDimensions()!.Value;
        Assert.Equal((2, 1.524, 6.096, 1.0), (d.RowsPerPlot, Math.Round(d.Width, 6), Math.Round(d.Length, 6), Math.Round(d.AlleyLength, 6)));

        Assert.Equal((HarvestAbLineCaptureSetupStep.NoStep, HarvestAbLineCaptureSetupStep.Step2, true), (step3.GetNextStep(), step3.GetPreviousStep(), step3.CanMoveNext));
    }

    /// <summary>A serial port with a receiver behind it that talks at 9600 baud: at any other rate its bytes come out as junk.</summary>
    private sealed class ReceiverPort : JS.Common.IO.Ports.ISerialPortProvider, JS.Common.IO.Ports.ISerialPort
    {
        private Timer? _timer;

        public JS.Common.IO.Ports.ISerialPort GetPort(bool useTraditionalEvents = false) => new ReceiverPort();

        public event EventHandler<JS.Common.IO.Ports.SerialPortErrorReceivedEventArgs>? ErrorReceived { add { } remove { } }
        public event EventHandler<JS.Common.IO.Ports.SerialPortPinChangedEventArgs>? PinChanged { add { } remove { } }
        public Stream BaseStream => Stream.Null;
        public int BaudRate { get; set; }
        public bool BreakState => false;
        public bool CDHolding => false;
        public bool IsOpen => _timer != null;
        public string PortName { get; set; } = "";
        public ValueTask Write(string text) => ValueTask.CompletedTask;
        public void Write(byte[] data) { }
        public void WriteLine(string data) { }

        public void Enable(Action<byte[]> callback)
        {
            var bytes = BaudRate == 9600
                ? Encoding.ASCII.GetBytes("$GNGGA,120000.00,4145.082,N,11148.713,W,1,12,0.9,1400.0,M,0.0,M,,*5F\r\n")
                : new byte[] { 0xF0, 0x0F, 0xE7, 0x81, 0x9C };
            _timer = new Timer(_ => callback(bytes), null, 0, 100);
        }

        public ValueTask Disable()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }

        public void Dispose() => _timer?.Dispose();
    }

    [Fact]
    public async Task PortDetection_FindsNmeaAtTheReceiversBaudRate()
    {
        await using var host = await GnssPluginHost.Load();
        // The dialog (shown as the attachment shows it) lists the ports from SerialPort.GetPortNames and WMI, which is
        // Windows only; one port view model is made as its Refresh makes it, over a port that answers at 9600 baud.
        var message = new GNSSPortDetectionMessage();
        await Assert.ThrowsAsync<PlatformNotSupportedException>(message.Show);
        var dialog = message.ViewModel!;
        var port = new ComPortViewModel("COM7", false, dialog, new ReceiverPort(), host.Host.LoggerFactory.CreateLogger<ComPortViewModel>());
        dialog.ComPorts = new List<ComPortViewModel> { port };

        await port.DetectAsync(new SemaphoreSlim(1, 1), CancellationToken.None);

        Assert.True(port.FoundNmea);
        Assert.Equal((9600, "SUCCESS - NMEA found at 9600 baud", true, false), (port.BaudRate, port.StatusMessage, port.IsSelected, port.DetectionFailed));
        // OK hands the port and rate back in the message, which the attachment then takes as its receiver's.
        await dialog.OkCommand.ExecuteAsync(null);
        Assert.Equal(("COM7", 9600, false), (message.PortName, message.BaudRate, message.IsShown));
    }

    /// <summary>The emulator's bytes as a receiver's data provider; commands sent to it are kept, more sentences can be put in.</summary>
    private sealed class ConsoleProvider(IGnssDataProvider emulator) : IGnssDataProvider
    {
        public ConcurrentQueue<string> Commands { get; } = new();

        public bool IsEnabled => emulator.IsEnabled;

        public event EventHandler<GnssDataReceivedEventArgs>? DataReceived;

        public event EventHandler<GnssDeviceErrorEventArgs> Error { add => emulator.Error += value; remove => emulator.Error -= value; }

        public event EventHandler<bool> IsEnabledChanged { add => emulator.IsEnabledChanged += value; remove => emulator.IsEnabledChanged -= value; }

        public event EventHandler PulseReceived { add => emulator.PulseReceived += value; remove => emulator.PulseReceived -= value; }

        public void Enable()
        {
            emulator.DataReceived += Forward;
            emulator.Enable();
        }

        public void Disable()
        {
            emulator.DataReceived -= Forward;
            emulator.Disable();
        }

        public void SendCommand(string text)
        {
            Commands.Enqueue(text);
            emulator.SendCommand(text);
        }

        public void SendCommand(byte[] data) => emulator.SendCommand(data);

        /// <summary>Sentences received in the emulator's stream, under its lock so they don't split its output.</summary>
        public void Put(params string[] bodies)
        {
            var text = string.Concat(bodies.Select(b => $"${b}*{b.Aggregate(0, (sum, c) => sum ^ c):X2}\r\n"));
            lock (this)
                DataReceived?.Invoke(this, new GnssDataReceivedEventArgs(Encoding.ASCII.GetBytes(text)));
        }

        private void Forward(object? sender, GnssDataReceivedEventArgs e)
        {
            lock (this)
                DataReceived?.Invoke(this, e);
        }
    }

    /// <summary>The console's text box (the view's part), keeping what is appended.</summary>
    private sealed class ConsoleText : ITextBox
    {
        private readonly StringBuilder _text = new();

        public string Text
        {
            get { lock (_text) return _text.ToString(); }
        }

        public bool AcceptsReturn { get; set; }
        public bool IsReadOnly { get; set; }
        public int LineCount => Text.Split('\n').Length;
        public IViewModel? ViewModel => null;
        public void BindViewModel(IViewModel viewModel) { }
        public void AppendText(string text) { lock (_text) _text.Append(text); }
        public void AppendText(string text, string color) => AppendText(text);
        public void AppendText(string text, object brush) => AppendText(text);
        public void Clear() { lock (_text) _text.Clear(); }
        public void ReduceTo(int count = 1) => Clear();
        public void ScrollToEnd() { }
    }

    /// <summary>The emulator's stream connected as the plugin's receiver, as the module connects a serial receiver.</summary>
    private static (ConsoleProvider Provider, IGnssReceiverHost Receivers) ConnectReceiver(GnssPluginHost host)
    {
        var provider = new ConsoleProvider(new NmeaEmulator(10, new ManualEmulatorNavigator(), Start));
        var receivers = PluginServices(host).GetRequiredService<IGnssReceiverHost>();
        Assert.True(receivers.Connect<SynchronizedNmeaReceiver>(provider));
        return (provider, receivers);
    }

    [Fact]
    public async Task NmeaConsole_ShowsReceivedSentences_KeepsKeywordsLocal_SendsCommandsToTheReceiver()
    {
        await using var host = await GnssPluginHost.Load();
        var console = ViewModel<NmeaConsoleViewModel>(host);
        var text = new ConsoleText();
        console.LoadTextBox(text);
        console.IsVisible = true;
        var (provider, _) = ConnectReceiver(host);

        await Wait.Until(() => text.Text.Contains("$GPGGA,") && text.Text.Contains("$GPVTG,"), what: "the emulator's sentences on the console");

        console.SendText = "HIDE LOG";
        await console.SendCommand.ExecuteAsync(null);
        await Wait.Until(() => text.Text.Contains("HIDING NMEA/LOGGING DATA"), what: "the local keyword's answer");
        console.SendText = "$JASC,GPGGA,10";
        await console.SendCommand.ExecuteAsync(null);
        await Wait.Until(() => text.Text.Contains(">> $JASC,GPGGA,10"), what: "the command echoed");
        await Task.Delay(300);
        Assert.DoesNotContain("$GPGGA,", text.Text[text.Text.IndexOf(">> $JASC", StringComparison.Ordinal)..]);

        Assert.Equal(new[] { "$JASC,GPGGA,10" }, provider.Commands.Select(c => c.Trim()));
        Assert.Equal(new[] { "$JASC,GPGGA,10", "HIDE LOG", "SHOW LOG" }, console.Commands);
        Assert.Null(console.SendText);
    }

    [Fact]
    public async Task SkyPlot_PlacesSatellitesFromGsvByAzimuthAndElevation_WithSignalStrength()
    {
        await using var host = await GnssPluginHost.Load();
        var (provider, _) = ConnectReceiver(host);
        var skyPlot = ViewModel<SkyPlotViewModel>(host);

        // In view (GSV): 05 due east at 45°, 12 due south at 30°, 07 overhead, 46 (WAAS) low, just west of north. The emulator's
        // GSA names the satellites used in the fix (07, 02, 26, 27, 09, 04, 15): those not in view have no place.
        await Wait.Until(() =>
        {
            provider.Put("GPGSV,1,1,04,05,45,090,40,07,90,045,70,12,30,180,35,46,10,350,20");
            return skyPlot.Satellites?.Any(s => s.Id == "5") == true;
        }, what: "the satellites on the sky plot");
        Assert.False(skyPlot.RequiredDataNotFound);
        var satellites = skyPlot.Satellites!.ToDictionary(s => s.Id);
        Assert.Equal(10, satellites.Count);
        Assert.Equal("10", skyPlot.Data);
        // Canvas 600: the centre at 300, 598/180 px per degree from the zenith, north up; 70 dB-Hz is 100 %.
        Assert.Equal((450.0, 300.0, 57, SatelliteStatus.Inactive), Place(satellites["5"]));
        Assert.Equal((300.0, 499.0, 50, SatelliteStatus.Inactive), Place(satellites["12"]));
        Assert.Equal((300.0, 300.0, 100, SatelliteStatus.Gps), Place(satellites["7"]));
        Assert.Equal((254.0, 38.0, 28, SatelliteStatus.WaasEgnos), Place(satellites["46"]));
        Assert.Equal(new[] { "12", "46", "5", "7" }, satellites.Values.Where(s => s.HasSkyPlotData).Select(s => s.Id).Order());
    }

    private static (double X, double Y, int Strength, SatelliteStatus Status) Place(SatelliteData s) =>
        (s.XPositionFromCanvasLeft, s.YPositionFromCanvasTop, s.SignalStrengthPercentage, s.SatelliteStatus);

    [Fact]
    public async Task EmulatorControl_NavigatorHeadingSpeedPositionPauseAndReset_ReachTheEmulator()
    {
        await using var host = await GnssPluginHost.Load();
        var emulator = await host.FeedEmulator(host.Attachment, new ManualEmulatorNavigator(5, 90), Start);
        var module = (GnssModule)host.Attachment.GnssModule;
        Assert.True(await host.Host.EnableDevice(host.Attachment));
        // The emulator's window shows the control with this message; its reset is the module's.
        var message = new GnssEmulatorControlMessage(emulator);
        await message.Show();
        var control = message.ViewModel!;
        control.ResetAction = (Func<NmeaEmulator, Task>)Delegate.CreateDelegate(typeof(Func<NmeaEmulator, Task>), module, "ResetEmulator");

        // On show a fresh manual navigator at 1 km/h, heading north, steerable both ways.
        var manual = Assert.IsType<ManualEmulatorNavigator>(emulator.Navigator);
        Assert.IsType<GnssEmulatorControlViewModel.ManualEmulatorNavigatorType>(control.NavigatorType);
        Assert.IsType<ManualEmulatorNavigatorControlViewModel>(control.SubPanelViewModel);
        Assert.Equal((1.0, 0.0, true, true, true), (Math.Round(control.Speed, 6), manual.Heading, control.CanChangeSpeed, control.CanChangeHeading, control.IsPaused));

        control.ChangeHeadingCommand.Execute(-270.0);
        control.ChangeSpeedCommand.Execute(35.0);
        Assert.Equal((90.0, 10.0), (manual.Heading, Math.Round(manual.Speed, 6)));
        control.SetLatitudeCommand.Execute(41.76);
        control.SetLongitudeCommand.Execute(-111.8);
        var set = new Point2D(-111.8, 41.76);
        await Wait.Until(() => module.Position != null && GeoMath.GetDistance(set, module.Position).Meters < 0.01, what: "the typed position");
        control.UnpauseEmulatorCommand.Execute(null);
        Assert.False(control.IsPaused);
        await Wait.Until(() => GeoMath.GetDistance(set, module.Position).Meters > 2, what: "the emulator driving");
        Assert.Equal(90, GeoMath.GetBearing(set, module.Position), 1);
        Assert.Equal(10, module.Speed, 1);
        control.PauseEmulatorCommand.Execute(null);
        Assert.True(control.IsPaused);
        await Wait.Until(() => module.Speed == 0, what: "speed 0 while paused");

        // Serpentine over the map's AB line: its own navigator, speed only.
        await host.Host.CreateAndActivateMap("field", 2, 2);
        var b = GeoMath.GetDestinationCoordinate(Start, 0, 13);
        await host.Host.Maps.MapAccess.Storage.SaveABLines(new[] { new FieldABLine(Start, b, ABLineOrientation.BottomLeftToTopLeft, 2, 2) });
        await control.SetNavigatorTypeCommand.ExecuteAsync(new GnssEmulatorControlViewModel.SerpentineEmulatorNavigatorType());
        Assert.IsType<SerpentineEmulatorNavigator>(emulator.Navigator);
        Assert.IsType<SerpentineEmulatorNavigatorControlViewModel>(control.SubPanelViewModel);
        Assert.Equal((true, false), (control.CanChangeSpeed, control.CanChangeHeading));

        // Reset: paused at the module's starting position for the map (4 m along the AB line, to the side).
        control.UnpauseEmulatorCommand.Execute(null);
        Assert.True(control.ResetEmulatorCommand.CanExecute(null));
        control.ResetEmulatorCommand.Execute(null);
        await Wait.Until(() => control.IsPaused && GeoMath.GetDistance(Start, emulator.Position).Meters < 10, what: "the reset near A");
    }
}
