using DorneBex.Core;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.HSeriesGG;
using ELBELIA.Devices.VCG;
using DorneBex.Mvvm;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.Plugin.H2.Generic.Attachment;

/// <summary>
///     Handles the associated settings provider.
/// </summary>
public sealed class H2GenericSettingsProvider : IOrderedSettingPanelProvider, ISettingPanelProvider, IDisposable, ISettingsContentProvider
{
    private readonly Lazy<IApplicationSettingsProvider> _applicationSettingsProvider;
    private readonly H2GenericCalibrationProvider _calibrationProvider;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ISettingsBuilder _settingsBuilder;
    /// <summary>
    /// The panel items are created once on first access and then reused for the lifetime of this
    /// provider.
    /// </summary>
    private IList<ISettingPanelItem>? _items;
    private readonly H2SettingsContentProvider _settingsContentProvider;
    private readonly IViewNavigation _viewNavigation;

    /// <summary>
    ///     The device being watched.
    /// </summary>
    public VCGDevice GenVcgDevice { get; }

    /// <summary>
    ///     Display name.
    /// </summary>
    public string? DisplayName => GenVcgDevice.DisplayName;

    /// <summary>
    ///     Image path.
    /// </summary>
    public string? ImagePath => GenVcgDevice.ImagePath;

    /// <summary>
    ///     Provides the device's setting.
    /// </summary>
    public ISettingsProvider SettingsProvider => GenVcgDevice;

    /// <summary>
    ///     Provides the device's information.
    /// </summary>
    public IInfoProvider InfoProvider => GenVcgDevice;

    /// <summary>
    ///     Setting items.
    /// </summary>
    public IList<ISettingPanelItem> PanelItems => _items ??= new List<ISettingPanelItem>()
                                                              {
                                                                  // Calibration setup
                                                                  new CalibrationSetupGroup(_calibrationProvider, GenVcgDevice, GenVcgDevice.DescriptionProvider, this, _settingsBuilder.ViewFactory, _settingsBuilder.ViewModelLocator, _loggerFactory, _applicationSettingsProvider.Value ),

                                                                  // Firmware item list group
                                                                  new FirmwareListItem( GenVcgDevice, GenVcgDevice, _viewNavigation, _settingsBuilder.ViewFactory, _settingsBuilder.ViewModelLocator, _loggerFactory ),

                                                                  // Factory reset
                                                                  new FactoryResetPanelItem( GenVcgDevice, _settingsBuilder.ViewFactory, _settingsBuilder.ViewModelLocator, _loggerFactory ),
                                                              };

    /// <summary>
    ///     No buttons provided
    /// </summary>
    public IReadOnlyList<IconButtonViewModel> Buttons { get; } = Array.Empty<IconButtonViewModel>();

    /// <summary>
    ///     CTOR
    /// </summary>
    /// <param name="device">The device being watched.</param>
    /// <param name="serviceProvider"></param>
    /// <param name="configuration"> The plugin configuration. </param>
    /// <param name="loggerFactory"> </param>
    public H2GenericSettingsProvider(VCGDevice device, IServiceProvider serviceProvider, PluginConfiguration configuration, ILoggerFactory loggerFactory)
    {
        GenVcgDevice = device ?? throw new ArgumentNullException(nameof(device));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        // The value is resolved right away and only wrapped in Lazy, so a missing registration
        // throws in the constructor, not on first use.
        _applicationSettingsProvider = new Lazy<IApplicationSettingsProvider>(serviceProvider.GetRequiredService<IApplicationSettingsProvider>());
        // The settings builder takes this provider as its owner, so it holds a reference back to a
        // provider that is still under construction.
        _settingsBuilder = new SettingsBuilder(this, serviceProvider.GetRequiredService<IViewFactory>(), serviceProvider.GetRequiredService<IViewModelLocator>(),serviceProvider.GetRequiredService<IApplicationSettingsProvider>(), loggerFactory );

        // Allocate calibration provider
        _calibrationProvider = new H2GenericCalibrationProvider(GenVcgDevice, configuration, _loggerFactory);

        // Settings content lookups are delegated to this provider, which is given the
        // application's async dispatcher.
        _settingsContentProvider = new H2SettingsContentProvider(serviceProvider.GetRequiredService<IAsyncDispatcher>());
        _viewNavigation = serviceProvider.GetRequiredService<IViewNavigation>();
    }

    /// <summary>
    ///     Event fired when settings have changed.
    /// </summary>
    public event EventHandler<AsyncEventArgs>? SettingsChanged
    {
        // The event accessors forward to the device, so subscribers are stored on the device and
        // receive its settings-changed notifications directly.
        add => GenVcgDevice.SettingsChanged += value;
        remove => GenVcgDevice.SettingsChanged -= value;
    }
    /// <summary>
    ///     Dispose resources.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    ///     Order of the panel.
    /// </summary>
    public int Order => 0;

    /// <summary>
    ///     Icon to be displayed in selection UI.
    /// </summary>
    public object? Icon => null;

    /// <summary>
    ///     Control visibility. If true, will be shown in the UI. Otherwise, it will be hidden.
    /// </summary>
    public bool IsVisible => true;

    /// <summary>
    ///    Setting content provider
    /// </summary>
    /// <param name="settingName"></param>
    /// <returns></returns>
    public object? GetContent(string settingName)
    {
        return _settingsContentProvider.GetContent(settingName);
    }
}
