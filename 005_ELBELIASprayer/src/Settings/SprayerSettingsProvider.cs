/*
 * Provides the sprayer's settings panel: a firmware item, export and import buttons, and content
 * lookup passed through to a content provider. Export pairs the device's stored settings with the
 * GNSS plugin's persisted state as JSON. Import claims the device, parses the file, asks for
 * confirmation, keeps a temporary copy of the file, saves the sprayer settings, restores the GNSS
 * state, then requests a device restart. Settings-changed subscriptions and the settings provider
 * both resolve to the injected device.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Plugins;
using ELBELIA.Sprayer.Device;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ELBELIA.Sprayer.Settings;

[Injectable(InjectAs.Transient)]
public sealed partial class SprayerSettingsProvider : IOrderedSettingPanelProvider
{
    /// <summary>
    /// Limits both file pickers to JSON files.
    /// </summary>
    public static readonly FilePickerFilter SettingsFileFilter = new(
        Properties.Resources.ApplicatorSettings,
        FilePickerFilter.CombineExtensions(FilePickerFilter.Json),
        FilePickerFilter.CombineMimeTypes(FilePickerFilter.Json)
    );

    private readonly IFilePickerService _filePickerService;
    private readonly IViewNavigation _viewNavigation;
    private readonly ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IPluginAccessor _pluginAccessor;
    private readonly ISettingsBuilder _settingsBuilder;
    private readonly SprayerSettingsContentProvider _settingsContentProvider;
    private readonly ISprayerDevice _sprayerDevice;

    /// <summary>
    /// Both collections are built on first access; Dispose clears the panel items so a later read
    /// rebuilds them.
    /// </summary>
    private List<IconButtonViewModel> _buttons;
    private IList<ISettingPanelItem> _items;

    /// <summary>
    /// Takes the concrete SprayerDevice but stores it as ISprayerDevice; viewFactory,
    /// viewModelLocator, applicationSettingsProvider and dispatcher are passed on without a null
    /// check here.
    /// </summary>
    public SprayerSettingsProvider(
        SprayerDevice sprayerDevice,
        IPluginAccessor pluginAccessor,
        IFilePickerService filePickerService,
        IApplicationSettingsProvider applicationSettingsProvider,
        IViewNavigation viewNavigation,
        IViewFactory viewFactory,
        IViewModelLocator viewModelLocator,
        IAsyncDispatcher dispatcher,
        ILoggerFactory loggerFactory)
    {
        _sprayerDevice = sprayerDevice ?? throw new ArgumentNullException(nameof(sprayerDevice));
        _pluginAccessor = pluginAccessor ?? throw new ArgumentNullException(nameof(pluginAccessor));
        _filePickerService = filePickerService ?? throw new ArgumentNullException(nameof(filePickerService));
        _viewNavigation = viewNavigation ?? throw new ArgumentNullException(nameof(viewNavigation));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = _loggerFactory.CreateLogger<SprayerSettingsProvider>();
        // The builder receives this provider, and its ViewFactory and ViewModelLocator are later
        // reused by the firmware panel item.
        _settingsBuilder = new SettingsBuilder(this, viewFactory, viewModelLocator, applicationSettingsProvider,
            loggerFactory);
        _settingsContentProvider = new SprayerSettingsContentProvider(dispatcher);
    }

    public void Dispose()
    {
        // Nothing to release if PanelItems was never read or Dispose already ran.
        if (_items == null)
            return;

        foreach (ISettingPanelItem item in _items)
            item.Dispose();

        _items = null;
    }

    #region ISettingPanelProvider Members

    public IReadOnlyList<IconButtonViewModel> Buttons
    {
        get
        {
            // The export and import buttons are created once and bound to the
            // ExportSettingsCommand and ImportSettingsCommand that RelayCommand generates.
            return _buttons ??= [
                new IconButtonViewModel(ExportSettingsCommand, _loggerFactory)
                {
                    Icon = ButtonIcons.SaveFile
                },
                new IconButtonViewModel(ImportSettingsCommand, _loggerFactory)
                {
                    Icon = ButtonIcons.SelectFile
                }
            ];
        }
    }

    /// <summary>
    /// Subscriptions go straight to the device's event, so the provider keeps no handler list of
    /// its own.
    /// </summary>
    public event EventHandler<AsyncEventArgs> SettingsChanged
    {
        add => _sprayerDevice.SettingsChanged += value;
        remove => _sprayerDevice.SettingsChanged -= value;
    }
    public object Icon => null;
    public bool IsVisible => true;
    public int Order => 0;
    public string DisplayName => _sprayerDevice.DisplayName;
    public string ImagePath => _sprayerDevice.ImagePath;
    public IInfoProvider InfoProvider => null;
    public IList<ISettingPanelItem> PanelItems => _items ??= [
        new FirmwareListItem(_sprayerDevice.SprayerFirmwareDevice, _sprayerDevice, _viewNavigation, _settingsBuilder.ViewFactory, _settingsBuilder.ViewModelLocator, _loggerFactory)
    ];

    public ISettingsProvider SettingsProvider => _sprayerDevice;

    #endregion

    #region ISettingsContentProvider Members

    public object GetContent(string settingName)
    {
        return _settingsContentProvider.GetContent(settingName);
    }

    #endregion

    #region Commands

    [RelayCommand]
    private async Task ExportSettings()
    {
        // A null result means the user cancelled the picker.
        FilePath file = await _filePickerService.SelectOutputFile(Alta.Properties.Resource.Settings, SettingsFileFilter).ConfigureAwait(false);

        if (file == null)
            return;

        try
        {
            var gnssSettingsProvider = TryGetGnssSettingsProvider();
            // The GNSS state is null when no GnssAttachment plugin provides a persistable settings
            // panel, and it is then written as null.
            var exports = new ExportedSprayerSettings(_sprayerDevice.StoredSettings, gnssSettingsProvider?.GetPersistableState());
            var json = exports.Serialize();
            await File.WriteAllTextAsync((string)file, json);
            ToastNotificationPost.SendSuccess(string.Format(Alta.Properties.Resource.SavedSettingsFileFormat, file), Alta.Properties.Resource.SettingsSaved);
        }
        catch (Exception exc)
        {
            // Any failure while gathering, serializing or writing is logged and shown to the user
            // instead of propagating out of the command.
            _logger.LogError(exc);
            UserNotificationPost.SendError(exc.Message, Alta.Properties.Resource.FailedToSave);
        }
    }

    [RelayCommand]
    private async Task ImportSettings()
    {
        FilePath file = await _filePickerService.PickFile(Alta.Properties.Resource.Settings, SettingsFileFilter).ConfigureAwait(false);

        if (file == null)
            return;

        await PushSettings(file).ConfigureAwait(false);
    }

    private async Task PushSettings(FilePath settingsFile)
    {
        // The device must be claimed before anything is read or written, so a failed claim stops
        // here without touching the file or the device.
        if (!await _sprayerDevice.ClaimAsync(this))
        {
            UserNotificationPost.SendWarning(Properties.Resources.UnableToClaimDevice, Properties.Resources.CouldNotConnect);
            return;
        }

        // Parse failures and files without sprayer settings both yield null.
        var exportedSettings = TryGetExportedSettingsFromFile(settingsFile);

        if (exportedSettings == null)
        {
            // This path lies outside the try block, so the claim is released here explicitly.
            await _sprayerDevice.TryReleaseClaimAsync(this);
            UserNotificationPost.SendWarning(Properties.Resources.UnableToImportSettings, Properties.Resources.UnableToImport);
            return;
        }

        TempDirectory tempDir = null;

        try
        {
            // The overwrite prompt appears only after the file has parsed, so the user is not
            // asked to confirm an import that cannot start.
            var response = await UserNotificationPost.SendPrompt(Alta.Properties.Resource.WarningOverwriteSettings, Alta.Properties.Resource.UnsavedSettingsWillBeOverwriten);

            // Anything other than a confirmation under the true key counts as a refusal.
            if (response[true] is not ConfirmationNotification)
            {
                await _sprayerDevice.TryReleaseClaimAsync(this);
                return;
            }

            tempDir = OSInterface.Instance.FileSystem.NewTempDirectory();
            if (tempDir == null)
            {
                await _sprayerDevice.TryReleaseClaimAsync(this);
                UserNotificationPost.SendWarning(Properties.Resources.NoTemporaryFolder);
                return;
            }
            else
            {
                // Copies the picked import file into the temporary folder under its own name; the
                // catch block uses this copy to restore that file if a later step fails.
                File.Copy((string)settingsFile, tempDir.Join(settingsFile.GetFileName()).GetPath());
                _logger.LogInformation("Temporarily saved sprayer settings to '{path}'", tempDir);
            }

            var progress = new ProgressMessage(UserMessagePriority.Info, Alta.Properties.Resource.ImportingSettings, useFakeProgress: true);
            Post(progress);
            // Sprayer settings are saved first; a failure here skips the GNSS restore and the
            // restart.
            await _sprayerDevice.SaveAllSettingsAsync(exportedSettings.SprayerSettings);
            _logger.LogInformation("Imported Sprayer Settings...");

            // The GNSS string goes back to the GNSS plugin's settings panel it was exported from.
            if (SettingsProvider != null)
            {
                progress.Dispose();
                progress = new ProgressMessage(UserMessagePriority.Info, Properties.Resources.LoadingSettings);
                Post(progress);
                // When the GNSS plugin is absent, the lookup yields null and the step completes at
                // once, though it is still logged as imported.
                await (TryGetGnssSettingsProvider()?.RestoreState(exportedSettings.GnssSettings) ?? Task.CompletedTask).ConfigureAwait(false);
                _logger.LogInformation("Imported Gnss Settings...");
            }

            progress.Dispose();
            progress = new ProgressMessage(UserMessagePriority.Info, Properties.Resources.RestartingSprayerService);
            Post(progress);
            // The restart is requested only after both imports have finished without throwing.
            await _sprayerDevice.RequestRestartAsync();
            _logger.LogInformation("Restarted applicator, import settings complete.");
            PostToast(exportedSettings);
        }
        catch (Exception exc)
        {
            if (exc is ValidationException validation)
                UserNotificationPost.SendError(validation.Message, Alta.Properties.Resource.UnableToParseDevice);
            else
                UserNotificationPost.SendError(exc.Message, Alta.Properties.Resource.FailedToImport);

            _logger.LogError(exc);
            await _sprayerDevice.TryReleaseClaimAsync(this);

            try
            {
                // tempDir stays null if the failure came before the copy, and File.Exists(null) is
                // false, so no restore is attempted then.
                var tempFile = tempDir?.Join(settingsFile.GetFileName()).GetPath();
                if (File.Exists(tempFile))
                    File.Replace(tempFile, (string)settingsFile, null);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to restore previous settings");
                UserNotificationPost.SendWarning(exc.Message, Properties.Resources.UnableToRestorePrevious);
            }
        }
        finally
        {
            // Runs on every path inside the try, including the early returns, so the temp folder
            // is removed and the claim released after success too.
            tempDir?.Dispose();
            await _sprayerDevice.TryReleaseClaimAsync(this).ConfigureAwait(false);
        }
    }

    private ExportedSprayerSettings TryGetExportedSettingsFromFile(FilePath file)
    {
        try
        {
            // A file containing only null deserializes to null, and reading SprayerSettings then
            // throws into the catch below, so that case also yields null.
            var exports = ExportedSprayerSettings.Deserialize(File.ReadAllText((string)file));
            return exports.SprayerSettings == null ? null : exports;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to deserialize exported settings");
            return null;
        }
    }

    private IPersistableSettingPanelProvider TryGetGnssSettingsProvider()
    {
        // Finds the GNSS plugin by its plugin name; a service that is not an
        // IPersistableSettingPanelProvider is treated as absent.
        var svc = _pluginAccessor.Plugins.SettingsProviderServices.AllServices.FirstOrDefault(s => s.Plugin.Name == "GnssAttachment");
        return svc?.ServiceInterface as IPersistableSettingPanelProvider;
    }

    #endregion
}
