// Stand-in for the host program's application services (ELBELIA.Alta, ELBELIA.Alta.ViewModels,
// ELBELIA.Alta.Navigation): application settings kept in a JSON file, paths, the template context for traits,
// the cycle button, the harvest screen, screen contexts, the note screen, and the collection navigator.
// No WPF type is touched unless a WPF caller hands one in.
using System.IO;
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;

namespace ELBELIA.Alta
{
    /// <summary>Reads and writes the application's named settings.</summary>
    public interface IApplicationSettingsProvider
    {
        string? TryReadSetting(string name);

        void WriteSetting(string name, string value);
    }

    /// <summary>The application settings as a whole.</summary>
    public interface ISettings : IApplicationSettingsProvider
    {
    }

    public interface IApplicationSettingsManager
    {
        IApplicationSettingsProvider Provider { get; }

        void Save();
    }

    /// <summary>Application settings in one JSON file; <see cref="Save" /> writes them.</summary>
    public class ApplicationSettingsManager : IApplicationSettingsManager, ISettings
    {
        private readonly string _path;
        private readonly ConcurrentDictionary<string, string> _settings;

        public ApplicationSettingsManager(string path)
        {
            _path = path;
            _settings = File.Exists(path)
                ? new ConcurrentDictionary<string, string>(
                    JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>())
                : new ConcurrentDictionary<string, string>();
        }

        public IApplicationSettingsProvider Provider => this;

        public string? TryReadSetting(string name) => _settings.TryGetValue(name, out var value) ? value : null;

        public void WriteSetting(string name, string value) => _settings[name] = value;

        public void Save()
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(_path, JsonConvert.SerializeObject(_settings, Formatting.Indented));
        }
    }

    /// <summary>The application's folders.</summary>
    public class MirusPaths
    {
        public MirusPaths(string applicationDataRoot) => ApplicationDataRoot = new DirectoryPath(applicationDataRoot);

        /// <summary>The paths of the running host; set by the host at start.</summary>
        public static MirusPaths Current { get; set; } =
            new(Path.Combine(Path.GetTempPath(), "ELBELIA-Host"));

        public DirectoryPath ApplicationDataRoot { get; }
    }

    /// <summary>The icons of the host's icon font.</summary>
    public enum AppIcon
    {
        Check,
        Toolbag,
        Settings_Button_Pressed,
        Settings_Button_Unpressed,
        MaterialEquivalenceElementMass,
        Actuator2
    }

    /// <summary>A colour as ARGB bytes.</summary>
    public readonly record struct ThemeColor(byte A, byte R, byte G, byte B)
    {
        public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
    }

    /// <summary>A brush of the theme, by its colour.</summary>
    public sealed class ThemeBrush
    {
        public ThemeBrush(ThemeColor color) => Color = color;

        public ThemeColor Color { get; }
    }

    /// <summary>The colours of the host's theme.</summary>
    public static class MirusMaterialTheme
    {
        public static ThemeBrush CurrentTraitsBrush { get; set; } = new(new ThemeColor(0xFF, 0x00, 0x96, 0x88));
    }

    /// <summary>Asks for the icon of a trait no registration covers.</summary>
    public class CreateIconEventArgs : EventArgs
    {
        public CreateIconEventArgs(string traitName) => TraitName = traitName;

        public string TraitName { get; }

        public bool Handled { get; set; }

        public ButtonIcons? Icon { get; set; }

        /// <summary>The brush to draw the icon with (a WPF brush when a WPF host asks).</summary>
        public object? Brush { get; set; }
    }

    /// <summary>A collection template: the traits recorded.</summary>
    public class Template
    {
        public IList<ELBELIA.Alta.Map.Trait> CustomTraits { get; set; } = new List<ELBELIA.Alta.Map.Trait>();
    }

    public class TemplateChangedEventArgs : AsyncEventArgs
    {
        public TemplateChangedEventArgs(Template? template) => Template = template;

        public Template? Template { get; }
    }

    /// <summary>The collection template and how traits are shown.</summary>
    public interface ITemplateContext
    {
        void RegisterTraitIcon(string traitName, AppIcon icon);

        void RegisterTraitColor(string traitName, ThemeColor color);

        event EventHandler<CreateIconEventArgs>? IconRequested;

        event EventHandler<TemplateChangedEventArgs>? TemplateChanged;

        event EventHandler<DevicePropertyTraitCustomizationEventArgs>? CustomizeTrait;
    }

    public class TemplateContext : ITemplateContext
    {
        private readonly ConcurrentDictionary<string, AppIcon> _icons = new();
        private readonly ConcurrentDictionary<string, ThemeColor> _colors = new();

        public IReadOnlyDictionary<string, AppIcon> TraitIcons => _icons;

        public event EventHandler<CreateIconEventArgs>? IconRequested;

        public event EventHandler<TemplateChangedEventArgs>? TemplateChanged;

        public event EventHandler<DevicePropertyTraitCustomizationEventArgs>? CustomizeTrait;

        public void RegisterTraitIcon(string traitName, AppIcon icon) => _icons[traitName] = icon;

        public void RegisterTraitColor(string traitName, ThemeColor color) => _colors[traitName] = color;

        public DevicePropertyTraitCustomizationEventArgs CustomizeTraitOf(IDeviceProperty property)
        {
            var args = new DevicePropertyTraitCustomizationEventArgs(property);
            CustomizeTrait?.Invoke(this, args);
            return args;
        }
    }

}

namespace ELBELIA.Alta.ViewModels
{
    /// <summary>The screen contexts of the host.</summary>
    public static class MirusViewContext
    {
        public static readonly ViewContext Maps = new(nameof(Maps));
        public static readonly ViewContext Setup = new(nameof(Setup));
        public static readonly ViewContext Harvest = new(nameof(Harvest));
        public static readonly ViewContext HarvestSetup = new(nameof(HarvestSetup));
    }
    /// <summary>A key press the host passes on (from a WPF key event).</summary>
    public class KeyPressArgs : EventArgs
    {
        public KeyPressArgs(System.Windows.Input.Key key) => Key = key;

        public KeyPressArgs(System.Windows.Input.KeyEventArgs e)
            : this(e.Key)
        {
        }

        public System.Windows.Input.Key Key { get; }
    }

    /// <summary>The note screen's view model: the note typed.</summary>
    public partial class SimpleNoteViewModel : ViewModelBase
    {
        private string? _note;

        public SimpleNoteViewModel()
        {
        }

        public string? Note
        {
            get => _note;
            set => SetProperty(ref _note, value);
        }
    }

    /// <summary>Asks for a short note; the note is read once the screen is hidden.</summary>
    public class SimpleNoteMessage : ScreenChangeMessage<SimpleNoteViewModel>
    {
        public SimpleNoteMessage()
            : base(new SimpleNoteViewModel(), MirusViewContext.Harvest)
        {
            Type = ScreenRequestType.ShowModalScreen;
        }

        public string? Note => ViewModel?.Note;
    }

    public enum CycleButtonState
    {
        FirstTimeWaiting,
        Waiting,
        Countdown,
        Queued_Distance
    }

    public class CountdownCycleSettings
    {
        public int CountdownTime { get; set; }
    }

    /// <summary>The harvest screen's cycle button.</summary>
    public interface ICycleButtonStateMachine
    {
        CycleButtonState ButtonState { get; }
        CycleButtonState? VisualStateOverride { get; set; }
        bool IsVisible { get; set; }
        bool IsStartVisible { get; }
        bool IsCountdownMode { get; }
        bool IsCountingDown { get; }
        CountdownCycleSettings? CurrentSettings { get; }
        string? SubText { get; set; }
        IAsyncRelayCommand ClickButtonCommand { get; }
        IAsyncRelayCommand ShowCountdownCycleSetupCommand { get; }
        event EventHandler? OnCycleButtonClicked;
        event EventHandler? StartButtonClicked;

        /// <summary>The user asked to abort the cycle in progress.</summary>
        event EventHandler? AbortRequested;

        /// <summary>Raised before a click is acted on; a handler that sets it handled stops the click.</summary>
        event EventHandler<AsyncHandledEventArgs>? PreviewClick;
    }

    /// <summary>An awaited event a handler can mark handled.</summary>
    public class AsyncHandledEventArgs : AsyncEventArgs
    {
        public bool Handled { get; private set; }

        public void SetHandled() => Handled = true;
    }

    /// <summary>
    /// The cycle button without a screen: a click raises the events and, in countdown mode, counts down the
    /// configured seconds before going back to waiting.
    /// </summary>
    public class CycleButtonStateMachine : ICycleButtonStateMachine
    {
        private readonly ILogger _logger;

        public CycleButtonStateMachine(ILogger<CycleButtonStateMachine>? logger = null)
        {
            _logger = (ILogger?)logger ?? NullLogger.Instance;
            ClickButtonCommand = new AsyncRelayCommand(ClickAsync);
            ShowCountdownCycleSetupCommand = new AsyncRelayCommand(() =>
            {
                _logger.LogInformation("Countdown cycle setup: {Seconds} s", CurrentSettings?.CountdownTime);
                return Task.CompletedTask;
            });
        }

        public CycleButtonState ButtonState { get; private set; } = CycleButtonState.FirstTimeWaiting;
        public CycleButtonState? VisualStateOverride { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsStartVisible { get; set; } = true;
        public bool IsCountdownMode => CurrentSettings is { CountdownTime: > 0 };
        public bool IsCountingDown => ButtonState == CycleButtonState.Countdown;
        public CountdownCycleSettings? CurrentSettings { get; set; }
        public string? SubText { get; set; }
        public IAsyncRelayCommand ClickButtonCommand { get; }
        public IAsyncRelayCommand ShowCountdownCycleSetupCommand { get; }
        public event EventHandler? OnCycleButtonClicked;
        public event EventHandler? StartButtonClicked;
        public event EventHandler<AsyncHandledEventArgs>? PreviewClick;
        public event EventHandler? AbortRequested;

        /// <summary>The abort the harvest screen offers while a cycle is in progress.</summary>
        public void RequestAbort() => AbortRequested?.Invoke(this, EventArgs.Empty);

        private async Task ClickAsync()
        {
            var preview = new AsyncHandledEventArgs();
            await PreviewClick.InvokeAsync(this, preview).ConfigureAwait(false);
            if (preview.Handled)
            {
                _logger.LogInformation("Cycle button click handled by a preview handler");
                return;
            }

            _logger.LogInformation("Cycle button clicked in state {State}", ButtonState);
            if (IsStartVisible)
            {
                StartButtonClicked?.Invoke(this, EventArgs.Empty);
            }

            OnCycleButtonClicked?.Invoke(this, EventArgs.Empty);
            if (IsCountdownMode)
            {
                ButtonState = CycleButtonState.Countdown;
                await Task.Delay(TimeSpan.FromSeconds(CurrentSettings!.CountdownTime)).ConfigureAwait(false);
            }

            ButtonState = CycleButtonState.Waiting;
        }
    }

    /// <summary>The harvest screens.</summary>
    public interface IHarvestScreenManager
    {
        Task ReturnToMainMenu();
    }

    public class HarvestScreenManager : IHarvestScreenManager
    {
        private readonly ILogger _logger;

        public HarvestScreenManager(ILogger<HarvestScreenManager> logger) => _logger = logger;

        public Task ReturnToMainMenu()
        {
            _logger.LogInformation("Returning to the main menu");
            return Task.CompletedTask;
        }
    }
}

namespace ELBELIA.Alta.Navigation
{
    public enum NavigationDirection
    {
        Increasing,
        Decreasing,
        North,
        South,
        East,
        West,
        MarkPatternA,
        MarkPatternB,
        LeftToRight,
        RightToLeft,
        BottomToTop,
        TopToBottom
    }

    public enum NavigationOrder
    {
        FirstRowFirstColumn
    }

    /// <summary>The plots the observers are on at one stop, observer 1 first.</summary>
    public class CollectorPiece
    {
        public CollectorPiece(IReadOnlyList<PlotPosition> collectors) => Collectors = collectors;

        public IReadOnlyList<PlotPosition> Collectors { get; }
    }

    public class PlotChangedEventArgs : EventArgs
    {
        public PlotChangedEventArgs(PlotPosition? previousObserverPlot, PlotPosition currentObserverPlot)
        {
            PreviousObserverPlot = previousObserverPlot;
            CurrentObserverPlot = currentObserverPlot;
        }

        public PlotPosition? PreviousObserverPlot { get; }
        public PlotPosition CurrentObserverPlot { get; }
        public bool IsLocationChange => PreviousObserverPlot != CurrentObserverPlot;
    }

    public class CurrentCollectorPieceChangedEventArgs : AsyncEventArgs
    {
        public CurrentCollectorPieceChangedEventArgs(CollectorPiece? previous, CollectorPiece? current)
        {
            Previous = previous;
            Current = current;
        }

        public CollectorPiece? Previous { get; }
        public CollectorPiece? Current { get; }

        /// <summary>Whether the piece moved to other plots.</summary>
        public bool IsLocationChange => Previous?.Collectors.FirstOrDefault() != Current?.Collectors.FirstOrDefault();
    }

    /// <summary>Where the collection is in the field.</summary>
    public class NavigationData
    {
        public NavigationData(PlotPosition currentPlotPosition, NavigationDirection currentPrimaryDirection)
        {
            CurrentPlotPosition = currentPlotPosition;
            CurrentPrimaryDirection = currentPrimaryDirection;
        }

        public PlotPosition CurrentPlotPosition { get; }
        public NavigationDirection CurrentPrimaryDirection { get; }
    }

    /// <summary>Leads the observers through the plots of the field.</summary>
    public interface INavigator
    {
        int NumberOfObservers { get; }
        PlotPosition CurrentObserverPlot { get; }
        CollectorPiece? CurrentCollectorPiece { get; }
        NavigationDirection CurrentPrimaryDirection { get; }
        int CompletedPasses { get; }
        PlotPosition? PeekNext();
        CollectorPiece? PeekNextCollectorPiece();

        /// <summary>Goes back to the previous stop (a plot to be collected again).</summary>
        Task MoveToPreviousLocation();

        /// <summary>Goes on to the next stop.</summary>
        Task MoveToNextLocation();
        event EventHandler<PlotChangedEventArgs>? PlotChanged;
        event EventHandler<CurrentCollectorPieceChangedEventArgs>? CurrentCollectorPieceChanged;
    }

    /// <summary>
    /// Serpentine navigation over the active map: each pass covers <see cref="NumberOfObservers" /> rows, up the
    /// ranges on even passes and down on odd ones. <see cref="MoveNext" /> goes to the next stop.
    /// </summary>
    public class Navigator : INavigator
    {
        private readonly IMapProjectManager _mapProjectManager;
        private readonly object _gate = new();
        private int _pass;
        private int _step;

        public Navigator(IMapProjectManager mapProjectManager, int numberOfObservers = 1)
        {
            _mapProjectManager = mapProjectManager;
            NumberOfObservers = Math.Max(1, numberOfObservers);
        }

        public int NumberOfObservers { get; set; }

        /// <summary>Passes named by compass (North up the ranges, South down) rather than Increasing/Decreasing.</summary>
        public bool CompassDirections { get; set; }

        /// <summary>Passes named as the map screen shows them (LeftToRight up the ranges, RightToLeft down), as the applicator reads them.</summary>
        public bool ScreenDirections { get; set; }

        public int CompletedPasses
        {
            get
            {
                lock (_gate)
                {
                    return _pass;
                }
            }
        }

        private MapSize Size => _mapProjectManager.MapAccess.IsLoaded && _mapProjectManager.MapAccess.MapContext?.MapSize is { } size
            ? size
            : new MapSize(1, NumberOfObservers);

        public NavigationDirection CurrentPrimaryDirection
        {
            get
            {
                lock (_gate)
                {
                    return _pass % 2 == 0
                        ? ScreenDirections ? NavigationDirection.LeftToRight : CompassDirections ? NavigationDirection.North : NavigationDirection.Increasing
                        : ScreenDirections ? NavigationDirection.RightToLeft : CompassDirections ? NavigationDirection.South : NavigationDirection.Decreasing;
                }
            }
        }

        private CollectorPiece? PieceAt(int pass, int step)
        {
            var size = Size;
            if (step >= size.RangesDeep || pass * NumberOfObservers >= size.RowsWide)
            {
                return null;
            }

            var range = pass % 2 == 0 ? step + 1 : size.RangesDeep - step;
            var plots = Enumerable.Range(0, NumberOfObservers)
                .Select(o => pass * NumberOfObservers + o + 1)
                .Where(row => row <= size.RowsWide)
                .Select(row => new PlotPosition(range, row))
                .ToList();
            return new CollectorPiece(plots);
        }

        private (int Pass, int Step) Next(int pass, int step) =>
            step + 1 < Size.RangesDeep ? (pass, step + 1) : (pass + 1, 0);

        public CollectorPiece? CurrentCollectorPiece
        {
            get
            {
                lock (_gate)
                {
                    return PieceAt(_pass, _step);
                }
            }
        }

        public PlotPosition CurrentObserverPlot => CurrentCollectorPiece?.Collectors.FirstOrDefault();

        public CollectorPiece? PeekNextCollectorPiece()
        {
            lock (_gate)
            {
                var (pass, step) = Next(_pass, _step);
                return PieceAt(pass, step);
            }
        }

        public PlotPosition? PeekNext() => PeekNextCollectorPiece()?.Collectors.FirstOrDefault();

        public event EventHandler<PlotChangedEventArgs>? PlotChanged;

        public event EventHandler<CurrentCollectorPieceChangedEventArgs>? CurrentCollectorPieceChanged;

        public Task MoveToNextLocation() => MoveNext();

        public async Task MoveToPreviousLocation()
        {
            CollectorPiece? previous;
            CollectorPiece? current;
            lock (_gate)
            {
                if (_pass == 0 && _step == 0)
                {
                    return;
                }

                previous = PieceAt(_pass, _step);
                (_pass, _step) = _step > 0 ? (_pass, _step - 1) : (_pass - 1, Size.RangesDeep - 1);
                current = PieceAt(_pass, _step);
            }

            PlotChanged?.Invoke(this, new PlotChangedEventArgs(previous?.Collectors.FirstOrDefault(), current!.Collectors[0]));
            await CurrentCollectorPieceChanged.InvokeAsync(this, new CurrentCollectorPieceChangedEventArgs(previous, current))
                .ConfigureAwait(false);
        }

        /// <summary>Goes to the next stop; false when the field is done.</summary>
        public async Task<bool> MoveNext()
        {
            CollectorPiece? previous;
            CollectorPiece? current;
            lock (_gate)
            {
                previous = PieceAt(_pass, _step);
                (_pass, _step) = Next(_pass, _step);
                current = PieceAt(_pass, _step);
            }

            if (current == null)
            {
                return false;
            }

            PlotChanged?.Invoke(this, new PlotChangedEventArgs(previous?.Collectors.FirstOrDefault(), current.Collectors[0]));
            await CurrentCollectorPieceChanged.InvokeAsync(this, new CurrentCollectorPieceChangedEventArgs(previous, current))
                .ConfigureAwait(false);
            return true;
        }

        /// <summary>Back to the first stop (as a harvest starts), announced as a change of location.</summary>
        public void Reset()
        {
            lock (_gate)
            {
                _pass = 0;
                _step = 0;
            }

            if (CurrentObserverPlot is { } first)
            {
                PlotChanged?.Invoke(this, new PlotChangedEventArgs(null, first));
            }
        }
    }
}
