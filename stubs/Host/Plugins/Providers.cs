// Stand-in for the host program's provider contracts (ELBELIA.Alta.Plugins, ELBELIA.Alta.Setup): the services a
// plugin registers (diagnostics, settings panels, harvest services and setup, map buttons, main-menu buttons,
// quad views, key handlers, collection hooks, map management) and the bases the plugin's providers derive from.
// Views are created only when a WPF host asks for them.
using System.Windows.Input;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using DorneBex.Wpf.ViewModels;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Alta.Plugins
{
    /// <summary>Called when the host enters collection with the device attached.</summary>
    public interface ICollectionAware
    {
        Task SetupForCollect();
    }

    /// <summary>
    /// Gets the key presses the host does not handle itself: the host calls the device's
    /// HandleKeyPress(Key, ModifierKeys). No plugin code calls it through this interface, and declaring it here
    /// (WPF key types in the signature) would make the devices that implement it unloadable without WPF.
    /// </summary>
    public interface IKeyHandler
    {
    }

    // ---- Diagnostics ----

    public interface IDiagnosticViewProvider
    {
        string DisplayName { get; }

        ButtonIcons Icon { get; }

        bool IsAdvancedEnabled { get; set; }

        int SortOrder { get; }

        /// <summary>The view; built on first use (a WPF host asks for it).</summary>
        IView View { get; }
    }

    /// <summary>A diagnostics screen of a device.</summary>
    public abstract class DiagnosticViewProvider : IDiagnosticViewProvider, IDisposable
    {
        private IView? _view;

        protected DiagnosticViewProvider(IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
        {
            ViewFactory = viewFactory;
            ViewModelLocator = viewModelLocator;
            Logger = (loggerFactory ?? NullLoggerFactory.Instance).CreateLogger(GetType());
        }

        protected IViewFactory ViewFactory { get; }

        protected IViewModelLocator ViewModelLocator { get; }

        protected ILogger Logger { get; }

        /// <summary>The view models of the views made so far.</summary>
        protected IReadOnlyList<IViewModel> ViewModels => _view?.ViewModel is { } viewModel ? new[] { viewModel } : Array.Empty<IViewModel>();

        public abstract string DisplayName { get; }

        public virtual ButtonIcons Icon => ButtonIcons.Info;

        public virtual bool IsAdvancedEnabled { get; set; }

        public virtual int SortOrder => 0;

        public IView View => _view ??= CreateView();

        protected abstract IView CreateView();

        /// <summary>Releases what the screens made (their view models).</summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public interface IDiagnosticsProvider
    {
        string DisplayName { get; }

        IDevice Device { get; }

        IReadOnlyList<CategorizedPropertyContainer<IDeviceDiagnostic>> Diagnostics { get; }

        IReadOnlyDictionary<string, IList<DiagnosticViewProvider>> GetCustomGroupViews();

        IReadOnlyList<IDiagnosticViewProvider> GetCustomCategoryViews();

        IReadOnlyList<IconButtonViewModel> GetDiagnosticsButtons();

        ButtonIcons? GetDiagnosticIcon(CategorizedPropertyContainer<IDeviceDiagnostic> category);
    }

    /// <summary>Diagnostics of a device: its diagnostic properties plus views and buttons the plugin adds.</summary>
    public abstract class CustomDiagnosticsProvider : IDiagnosticsProvider
    {
        protected CustomDiagnosticsProvider(IDevice device, IViewFactory viewFactory, IViewModelLocator viewModelLocator)
        {
            Device = device ?? throw new ArgumentNullException(nameof(device));
            ViewFactory = viewFactory;
            ViewModelLocator = viewModelLocator;
        }

        public IDevice Device { get; }

        protected IViewFactory ViewFactory { get; }

        protected IViewModelLocator ViewModelLocator { get; }

        public virtual string DisplayName => Device.DisplayName;

        public IReadOnlyList<CategorizedPropertyContainer<IDeviceDiagnostic>> Diagnostics => Device.Diagnostics;

        public virtual IReadOnlyDictionary<string, IList<DiagnosticViewProvider>> GetCustomGroupViews() =>
            new Dictionary<string, IList<DiagnosticViewProvider>>();

        public virtual IReadOnlyList<IDiagnosticViewProvider> GetCustomCategoryViews() => Array.Empty<IDiagnosticViewProvider>();

        public virtual IReadOnlyList<IconButtonViewModel> GetDiagnosticsButtons() => Array.Empty<IconButtonViewModel>();

        public virtual ButtonIcons? GetDiagnosticIcon(CategorizedPropertyContainer<IDeviceDiagnostic> category) => null;
    }

    // ---- Map buttons and map management ----

    /// <summary>The map a map screen shows.</summary>
    public class MapProjectContext
    {
        public MapProjectContext(ELBELIA.Alta.Storage.MapProjectIdentifier identifier, object? subMapContext = null)
        {
            Identifier = identifier;
            SubMapContext = subMapContext;
        }

        public ELBELIA.Alta.Storage.MapProjectIdentifier Identifier { get; }

        public object? SubMapContext { get; }
    }

    public interface IMapButtonProvider : IDisposable
    {
        Task<IReadOnlyList<IconButtonViewModel>> GetButtons(MapProjectContext context);
    }

    public interface IMapExporter
    {
        Task Export(string filePath);
    }

    public interface IMapManagementService
    {
        Task OnMapCopy(MapInfo copiedMapInfo, IGeoMapStorage copiedMapStorage, IGeoMapStorage originalMapStorage);

        Task OnDeleteMap(ELBELIA.Alta.ViewModels.Maps.MapInfoViewModel selectedMap, ref bool preventDelete);

        Task<bool> CanExport(IMapStorageAccess mapStorageAccess, IReadOnlyList<ELBELIA.Alta.Spatial.SpatialAttribute> exportAttributes,
            string exportFilepath, bool includeAdvanced);

        IMapExporter CreateExporter(IMapStorageAccess mapStorageAccess, SubMapIdentifier subMapIdentifier,
            IList<ELBELIA.Alta.Spatial.SpatialAttribute> exportAttributes, ILoggerFactory loggerFactory, bool includeCycleData = false);
    }

    // ---- Main menu ----

    public interface IMainMenuViewModel
    {
    }

    /// <summary>A button of the main menu.</summary>
    public abstract class MainMenuButton : IconButtonViewModel
    {
        protected MainMenuButton(string name, ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
            Name = name;
        }

        public virtual string Name { get; }
    }

    public interface IMainMenuButtonProvider : IDisposable
    {
        IReadOnlyList<MainMenuButton> Buttons { get; }

        event EventHandler<AsyncEventArgs>? ButtonsChanged;

        Task OnLoad(IMainMenuViewModel parent);
    }

    // ---- Harvest ----

    /// <summary>What the harvest screen starts with.</summary>
    public class HarvestConfiguration
    {
        public HarvestConfiguration(IPlotCollector? plotCollector, NavigationData? navigationData)
        {
            PlotCollector = plotCollector;
            NavigationData = navigationData;
        }

        public IPlotCollector? PlotCollector { get; }

        public NavigationData? NavigationData { get; }
    }

    /// <summary>A button of the harvest screen.</summary>
    public abstract class HarvestButton : IconButtonViewModel
    {
        private bool _isSelected;

        protected HarvestButton(ILoggerFactory loggerFactory)
            : base(loggerFactory)
        {
        }

        public abstract string Name { get; }

        public virtual bool IsExclusiveSelection => false;

        public virtual bool IsHarvestScreenRequester => false;

        public int SortOrder { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }

    public interface IHarvestService
    {
        IEnumerable<HarvestButton> HarvestButtons { get; }

        Task OnEnterHarvest(HarvestConfiguration harvestConfiguration);

        Task OnExitHarvest();
    }

    /// <summary>What a harvest setup step is given: the collector and the planned navigation.</summary>
    public class HarvestSetupPayload
    {
        public HarvestSetupPayload(IPlotCollector plotCollector, NavigationData navigationData)
        {
            PlotCollector = plotCollector;
            NavigationData = navigationData;
        }

        public IPlotCollector PlotCollector { get; }

        public NavigationData NavigationData { get; }

        /// <summary>Harvest continues where it stopped (the setup screens were skipped).</summary>
        public bool IsResume { get; set; }

        /// <summary>The harvest records its data as repetitive (dated) trait data.</summary>
        public bool IsRepetitiveData { get; set; }
    }

    /// <summary>Whether harvest may resume, and why not.</summary>
    public record HarvestResumeState(bool CanResume, string Reason);

    /// <summary>A move between setup screens; a screen sets <see cref="Handled" /> to keep the move to itself.</summary>
    public class HarvestSetupAction
    {
        public bool Handled { get; set; }
    }

    public interface IHarvestSetupViewProvider
    {
        string Caption { get; }

        bool IsValid { get; }

        event EventHandler? ValidityChanged;

        IView View { get; }

        IViewModel ViewModel { get; }

        ValueTask OnMoveNext(HarvestSetupAction setupAction);

        void OnMovePrevious(HarvestSetupAction args);

        bool CanGoBack();
    }

    /// <summary>One screen of the harvest setup; its view model and view are made on first use.</summary>
    public abstract class HarvestSetupViewProvider : IHarvestSetupViewProvider
    {
        private readonly IViewFactory _viewFactory;
        private readonly IViewModelLocator _viewModelLocator;
        private IViewModel? _viewModel;
        private IView? _view;

        protected HarvestSetupViewProvider(IViewFactory viewFactory, IViewModelLocator viewModelLocator)
        {
            _viewFactory = viewFactory;
            _viewModelLocator = viewModelLocator;
        }

        public abstract string Caption { get; }

        public virtual bool IsValid => true;

        public event EventHandler? ValidityChanged;

        public IViewModel ViewModel => _viewModel ??= CreateViewModel(_viewModelLocator);

        public IView View
        {
            get
            {
                if (_view == null)
                {
                    _view = CreateView(_viewFactory);
                    _view.BindViewModel(ViewModel);
                }

                return _view;
            }
        }

        protected abstract IViewModel CreateViewModel(IViewModelLocator viewModelLocator);

        protected abstract IView CreateView(IViewFactory viewFactory);

        protected void RaiseValidityChanged() => ValidityChanged?.Invoke(this, EventArgs.Empty);

        public virtual ValueTask OnMoveNext(HarvestSetupAction setupAction) => ValueTask.CompletedTask;

        public virtual void OnMovePrevious(HarvestSetupAction args)
        {
        }

        public virtual bool CanGoBack() => true;
    }

    public interface IHarvestSetup
    {
        Task<IReadOnlyList<IHarvestSetupViewProvider>> GetHarvestSetupScreens(IGeoMapStorage mapStorage, HarvestSetupPayload payload,
            IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory);

        Task<HarvestResumeState> GetResumeState(IGeoMapStorage mapStorage, HarvestSetupPayload payload);

        Task ConfigureHarvest(IGeoMapStorage mapStorage, HarvestSetupPayload payload, Action<string> messageNotifier);
    }

    // ---- Quad views ----

    /// <summary>The quad screen layout about to be loaded.</summary>
    public class QuadSetup
    {
    }

    public interface IQuadView
    {
        ButtonIcons Icon { get; }
        string Name { get; }
        string DisplayName { get; }
        bool IsDefault { get; }
        NavigationOrder DefaultOrder { get; }
        IReadOnlyList<NavigationOrder> SupportedOrders { get; }
    }

    /// <summary>A view the quad screen can show in one of its quarters; the host creates the view and view model.</summary>
    public class QuadView<TView, TViewModel> : IQuadView
    {
        public QuadView(ButtonIcons icon, string name, string displayName, bool isDefault, NavigationOrder defaultOrder,
            NavigationOrder[] supportedOrders)
        {
            Icon = icon;
            Name = name;
            DisplayName = displayName;
            IsDefault = isDefault;
            DefaultOrder = defaultOrder;
            SupportedOrders = supportedOrders;
        }

        public ButtonIcons Icon { get; }
        public string Name { get; }
        public string DisplayName { get; }
        public bool IsDefault { get; }
        public NavigationOrder DefaultOrder { get; }
        public IReadOnlyList<NavigationOrder> SupportedOrders { get; }
    }

    public interface IQuadViewProvider
    {
        Task<IReadOnlyList<IQuadView>> GetQuadViews();

        Task OnPreviewLoadQuadSetup(QuadSetup quadSetup, bool isDefault);
    }
}

namespace ELBELIA.Alta.Setup
{
    /// <summary>An entry of the settings screen.</summary>
    public interface ISettingPanelItem : IDisposable
    {
        string DisplayName { get; }

        bool HasChildren { get; }

        IEnumerable<ISettingPanelItem> Children { get; }

        object View { get; }
    }

    /// <summary>A settings entry whose view is made on first use (a WPF host asks for it).</summary>
    public abstract class SettingPanelItem : ISettingPanelItem, IViewModel
    {
        private object? _view;
        private List<ISettingPanelItem>? _children;

        /// <summary>An item is its own view's view model.</summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public event EventHandler? Disposed;

        public bool IsDisposed { get; private set; }

        /// <summary>Whether the panel lists the item now.</summary>
        public virtual bool IsVisible => true;

        protected SettingPanelItem(IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
        {
            ViewFactory = viewFactory;
            ViewModelLocator = viewModelLocator;
            Logger = (loggerFactory ?? NullLoggerFactory.Instance).CreateLogger(GetType());
        }

        protected IViewFactory ViewFactory { get; }

        protected IViewModelLocator ViewModelLocator { get; }

        protected ILogger Logger { get; }

        public abstract string Name { get; }

        public abstract string DisplayName { get; }

        public abstract bool HasChildren { get; }

        public IEnumerable<ISettingPanelItem> Children =>
            (IEnumerable<ISettingPanelItem>?)(_children ??= GetChildren()) ?? Array.Empty<ISettingPanelItem>();

        public object View => _view ??= OnCreateView();

        protected abstract List<ISettingPanelItem>? GetChildren();

        protected abstract object OnCreateView();

        public virtual ValueTask OnSelected() => ValueTask.CompletedTask;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && _children != null)
            {
                foreach (var child in _children)
                {
                    child.Dispose();
                }

                _children = null;
            }

            if (disposing && !IsDisposed)
            {
                IsDisposed = true;
                Disposed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>A device's page of the settings screen.</summary>
    public interface ISettingPanelProvider : IDisposable
    {
        string DisplayName { get; }

        string ImagePath { get; }

        ISettingsProvider SettingsProvider { get; }

        IInfoProvider InfoProvider { get; }

        IList<ISettingPanelItem> PanelItems { get; }

        event EventHandler<AsyncEventArgs> SettingsChanged;
    }

    /// <summary>A settings page whose state can be saved as text and restored from it.</summary>
    public interface IPersistableSettingPanelProvider : ISettingPanelProvider
    {
        string GetPersistableState();

        Task RestoreState(string state);
    }

    public interface ISettingsBuilder
    {
        ISettingPanelProvider Provider { get; }

        IViewFactory ViewFactory { get; }

        IViewModelLocator ViewModelLocator { get; }
    }

    /// <summary>Builds a settings page's editors from the provider's setting properties.</summary>
    public class SettingsBuilder : ISettingsBuilder
    {
        public SettingsBuilder(ISettingPanelProvider provider, IViewFactory viewFactory, IViewModelLocator viewModelLocator,
            ELBELIA.Alta.IApplicationSettingsProvider applicationSettingsProvider, ILoggerFactory loggerFactory)
        {
            Provider = provider;
            ViewFactory = viewFactory;
            ViewModelLocator = viewModelLocator;
            ApplicationSettingsProvider = applicationSettingsProvider;
        }

        public ISettingPanelProvider Provider { get; }

        public IViewFactory ViewFactory { get; }

        public IViewModelLocator ViewModelLocator { get; }

        public ELBELIA.Alta.IApplicationSettingsProvider ApplicationSettingsProvider { get; }
    }
}
