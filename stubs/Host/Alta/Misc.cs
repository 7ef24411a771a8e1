// Stand-in for smaller host program types (ELBELIA.Alta.Properties, ELBELIA.Devices.Properties, ELBELIA.Alta.Messaging,
// ELBELIA.Alta.Map identifiers, ELBELIA.Alta.Spatial providers): the host's shared strings, the back-navigation
// message, plot identifiers and the spatial (map drawing) provider base. Called members only.
using System.Collections.Concurrent;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Alta.Properties
{
    /// <summary>The host's shared strings.</summary>
    public static class Resource
    {
        public static string Yes => "Yes";
        public static string No => "No";
        public static string Yes_Button_Text => "Yes";
        public static string No_Button_Text => "No";
        public static string Discard => "Discard";
        public static string Cancel_Button_Text => "Cancel";
        public static string Error => "Error";
        public static string Validation_0_Is_Required => "{0} is required.";
        public static string MapListViewModel_HelperText_search_maps => "Search maps";
        public static string Exit_Harvest => "Exit Harvest";
        public static string Advanced => "Advanced";
        public static string Plot => "Plot";
        public static string PlotWidth => "Plot Width";
    }
}

namespace ELBELIA.Devices.Properties
{
    /// <summary>The device framework's shared strings.</summary>
    public static class Resource
    {
        public static string Harvest => "Harvest";
        public static string Plot => "Plot";
    }
}

namespace ELBELIA.Alta.Messaging
{
    /// <summary>Sent when the user navigates back from a screen.</summary>
    public class NavigatingBackMessage : AsyncEventArgs
    {
        public NavigatingBackMessage(object? source = null) => Source = source;

        public object? Source { get; }
    }
}

namespace ELBELIA.Alta.Map
{
    /// <summary>Where captured data goes: the plot, and the cycle within it.</summary>
    public class DataPosition
    {
        public DataPosition(PlotKey key, int cycle = 0)
        {
            Key = key;
            Cycle = cycle;
        }

        public PlotKey Key { get; }
        public int Cycle { get; }
    }

    /// <summary>The identifiers applied to captured data.</summary>
    public class IdentifierConfiguration
    {
        public IList<string> Identifiers { get; } = new List<string>();
    }

    /// <summary>The plot identifiers of the loaded map and the one selected for display.</summary>
    public interface IIdentifierContext
    {
        event EventHandler? SelectedIdChanged;

        ValueTask<string?> GetId1Value(PlotKey plotKey);
    }

    public class IdentifierContext : IIdentifierContext
    {
        private readonly ConcurrentDictionary<PlotKey, string> _ids = new();

        public event EventHandler? SelectedIdChanged;

        public void SetId1Value(PlotKey plotKey, string value)
        {
            _ids[plotKey] = value;
            SelectedIdChanged?.Invoke(this, EventArgs.Empty);
        }

        public ValueTask<string?> GetId1Value(PlotKey plotKey) =>
            ValueTask.FromResult(_ids.TryGetValue(new PlotKey(plotKey.Range, plotKey.Row), out var value) ? value : null);
    }
}

namespace ELBELIA.Alta.Spatial
{
    public interface ISpatialLegendViewModel
    {
    }

    public interface ISpatialSettingsViewModel
    {
    }

    public class SpatialMapInvalidatedEventArgs : EventArgs
    {
    }

    /// <summary>What a map drawing shows for each plot.</summary>
    public interface ISpatialProvider : IDisposable
    {
        ISpatialLegendViewModel? Legend { get; }

        ISpatialSettingsViewModel? Settings { get; }

        Task Load();

        ValueTask<string?> GetPlotText(PlotKey plotKey);

        event EventHandler<SpatialMapInvalidatedEventArgs>? MapInvalidated;
    }

    public abstract class SpatialProvider : ISpatialProvider
    {
        protected SpatialProvider(IMapStorageAccess mapStorageAccess, ILoggerFactory loggerFactory)
        {
            MapStorageAccess = mapStorageAccess;
            Logger = (loggerFactory ?? NullLoggerFactory.Instance).CreateLogger(GetType());
        }

        protected IMapStorageAccess MapStorageAccess { get; }

        protected ILogger Logger { get; }

        public abstract ISpatialLegendViewModel? Legend { get; }

        public abstract ISpatialSettingsViewModel? Settings { get; }

        public event EventHandler<SpatialMapInvalidatedEventArgs>? MapInvalidated;

        public virtual Task Load() => Task.CompletedTask;

        public abstract ValueTask<string?> GetPlotText(PlotKey plotKey);

        protected void NotifyMapInvalidated() => MapInvalidated?.Invoke(this, new SpatialMapInvalidatedEventArgs());

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

namespace ELBELIA.Alta.ViewModels.Setup
{
    using DorneBex.Mvvm;
    using DorneBex.Wpf;
    using CommunityToolkit.Mvvm.Input;

    /// <summary>A settings entry that opens a lightbox screen.</summary>
    public class LightboxLaunchViewModel : DorneBex.Mvvm.ViewModel.ViewModelBase
    {
        public LightboxLaunchViewModel(string displayName, string description, string buttonText,
            IScreenChangeMessage message, ILogger logger, ButtonIcons icon)
            : base(logger)
        {
            DisplayName = displayName;
            Description = description;
            ButtonText = buttonText;
            Message = message;
            Icon = icon;
            LaunchCommand = new AsyncRelayCommand(() => Message.Show());
        }

        public string DisplayName { get; }
        public string Description { get; }
        public string ButtonText { get; }
        public IScreenChangeMessage Message { get; }
        public ButtonIcons Icon { get; }
        public IAsyncRelayCommand LaunchCommand { get; }
    }
}

namespace ELBELIA.Alta.Views.Controls
{
    using DorneBex.Mvvm;
    using DorneBex.Mvvm.ViewModel;

    /// <summary>The button view of a settings entry that launches a tool.</summary>
    public class ToolboxLaunchButton : IView
    {
        public IViewModel? ViewModel { get; private set; }

        public void BindViewModel(IViewModel viewModel) => ViewModel = viewModel;
    }
}

namespace ELBELIA.Alta.Views
{
    /// <summary>The host's floating tool window (a WPF window; created only when a WPF host runs).</summary>
    public class MirusToolWindow : System.Windows.Window
    {
        public MirusToolWindow()
        {
            ShowInTaskbar = false;
            Topmost = true;
            WindowStyle = System.Windows.WindowStyle.ToolWindow;
        }
    }
}
