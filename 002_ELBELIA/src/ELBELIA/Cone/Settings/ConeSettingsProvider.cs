/*
 * Supplies the cone device's settings page: a firmware panel item, export and import buttons, and
 * content from ConeSettingsContentProvider. Export writes the device's stored settings together
 * with the GNSS plugin's persisted state into one JSON file. Import reads such a file, asks the
 * device for a change request that stops it, and confirms with the user. It then loads the cone
 * part to the device, restores the GNSS part and saves the cone part to the device's settings
 * path. Once the restore callback handed to the device has fired, the device is restored on every
 * exit path.
 */
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Cone.Device;
using ELBELIA.Cone.Properties;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using DorneBex.Core.IO;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;
using System.IO;

namespace ELBELIA.Cone.Settings;

public sealed partial class ConeSettingsProvider : ISettingsContentProvider,IOrderedSettingPanelProvider, IDisposable
{
	/// <summary>
	/// Limits the file picker to JSON files for both export and import.
	/// </summary>
	public static readonly FilePickerFilter SettingsFileFilter = new(
	Cone.Properties.Resources.Cone_Settings,
	FilePickerFilter.CombineExtensions(FilePickerFilter.Json),
	FilePickerFilter.CombineMimeTypes(FilePickerFilter.Json));
	readonly IConeDevice _coneDevice;
	readonly IFilePickerService _filePickerService;
	readonly IViewNavigation _viewNavigation;
	readonly ILogger _logger;
	readonly ILoggerFactory _loggerFactory;
	readonly IPluginAccessor _pluginAccessor;
	readonly ISettingsBuilder _settingsBuilder;
	readonly ConeSettingsContentProvider _settingsContentProvider;
	/// <summary>
	/// Buttons and panel items are built on first access and cached; Dispose clears only the items.
	/// </summary>
	List<IconButtonViewModel>? _buttons;
	IList<ISettingPanelItem>? _items;
	public ConeSettingsProvider(IConeDevice coneDevice, IPluginAccessor pluginAccessor, IFilePickerService filePickerService, IApplicationSettingsProvider applicationSettingsProvider, IViewNavigation viewNavigation, IViewFactory viewFactory, IViewModelLocator viewModelLocator, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory)
	{
		_coneDevice = coneDevice ?? throw new ArgumentNullException(nameof(coneDevice));
		_pluginAccessor = pluginAccessor ?? throw new ArgumentNullException(nameof(pluginAccessor));
		_filePickerService = filePickerService ?? throw new ArgumentNullException(nameof(filePickerService));
		_viewNavigation = viewNavigation ?? throw new ArgumentNullException(nameof(viewNavigation));
		_loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
		_logger = _loggerFactory.CreateLogger<ConeSettingsProvider>();
		_settingsBuilder = new SettingsBuilder(this, viewFactory, viewModelLocator, applicationSettingsProvider, loggerFactory);
		_settingsContentProvider = new ConeSettingsContentProvider(dispatcher);
	}
	[RelayCommand]
	async Task ExportSettings()
	{
		var file = await _filePickerService.SelectOutputFile(Resource.Settings, SettingsFileFilter).ConfigureAwait(false);

		if (file is null)
			return;
		try
		{
			var gnssSettingsProvider = TryGetGnssSettingsProvider();
			// Exports the device's stored settings rather than values read back from the device;
			// the GNSS part is null when no matching plugin is loaded.
			var results = new ExportedConeSettings(_coneDevice.StoredSettings, gnssSettingsProvider?.GetPersistableState());
			await File.WriteAllTextAsync(file, results.Serialize()).ConfigureAwait(false);
			ToastNotificationPost.SendSuccess(string.Format(Resource.SavedSettingsFileFormat, file), Resource.SettingsSaved);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex);
			UserNotificationPost.SendError(ex.Message, Resource.FailedToSave);
		}
	}

	[RelayCommand]
	async Task ImportSettings()
	{
		var settingsFile = await _filePickerService.PickFile(Resource.Settings, SettingsFileFilter).ConfigureAwait(false);
		if (settingsFile is null)
			return;
		await PushSettings(settingsFile).ConfigureAwait(false);
	}

	/// <summary>
	/// Subscriptions go straight to the device's event, so this provider keeps no handler list of
	/// its own.
	/// </summary>
	public event EventHandler<AsyncEventArgs>? SettingsChanged
	{
		add => _coneDevice.SettingsChanged += value;
		remove => _coneDevice.SettingsChanged -= value;
	}
	public string DisplayName => _coneDevice.DisplayName;
	public string? ImagePath => _coneDevice.ImagePath;
	public ISettingsProvider SettingsProvider => _coneDevice;
	public IInfoProvider? InfoProvider => null;
	public IList<ISettingPanelItem> PanelItems => _items ??=
	[
		new FirmwareListItem(_coneDevice.ConeFirmwareDevice, _coneDevice, _viewNavigation, _settingsBuilder.ViewFactory, _settingsBuilder.ViewModelLocator, _loggerFactory),
	];
	public IReadOnlyList<IconButtonViewModel> Buttons => _buttons ??=
	[
		new IconButtonViewModel(ExportSettingsCommand, _loggerFactory)
		{
			Icon = ButtonIcons.Download,
		},
		new IconButtonViewModel(ImportSettingsCommand, _loggerFactory)
		{
			Icon = ButtonIcons.Upload,
		},
	];
	public object? Icon => null;
	public bool IsVisible => true;
	public int Order => 0;
	public void Dispose()
	{
		// Items are disposed only if PanelItems was ever read, and nulling the field makes a
		// second Dispose do nothing.
		if (_items is null)
			return;
		foreach (var item in _items)
			item.Dispose();
		_items = null;
	}
	public object? GetContent(string settingName)
	{
		return _settingsContentProvider.GetContent(settingName);
	}
	async Task PushSettings(FilePath settingsFile)
	{
		var restore = false;
		// Passed to the device's change request; once it runs, the finally block restores the
		// device even if the user declines or a later step throws.
		void BeginRestore() => restore = true;
		ProgressMessage? message = null;
		var restoreText = Resource.RestoringCONFIRM;

		try
		{
			var exportedConeSettings = TryGetExportedSettingsFromFile(settingsFile);
			// An unreadable file, or one without cone settings, ends here before any device
			// request, so nothing is restored.
			if (exportedConeSettings is null)
			{
				ToastNotificationPost.SendFailure(Resource.NotRecognized, Resource.EmptyInvalidFile);
				return;
			}
			// A progress popup is shown only when the device has a request that is not Pending;
			// otherwise message stays null and every later use of it is skipped.
			if (_coneDevice.Request is not null && _coneDevice.Request != DeviceChangeRequest.Pending)
				message = await _viewNavigation.ShowProgressPopup(_coneDevice.Status, request: null, external: _coneDevice).ConfigureAwait(false);
			await _coneDevice.DeviceChangeRequestAsync(stopDevices: true, BeginRestore);
			// Cancelling the popup cancels this question through its CancellationSource; with no
			// popup, the default token is used.
			var response = await UserNotificationPost.SendQuestion(Resource.SettingsFileFound, string.Format(Resource.UseCollectorSettingsConfirmFormat, settingsFile), message?.CancellationSource ?? default).ConfigureAwait(false);
			if (!response.IsYes())
				return;
			_coneDevice.ClearErrors();
			message?.UpdateProgress(0, text: restoreText);

			// The file's cone values are loaded to the device; the GNSS part of the file is applied.
			await exportedConeSettings.ConeSettings.LoadToDevice(_coneDevice, _loggerFactory).ConfigureAwait(false);
			var gnssSetting = TryGetGnssSettingsProvider();
			// The GNSS string is applied only when the plugin is found; otherwise that part of the
			// file is ignored.
			if (gnssSetting is not null)
				await gnssSetting.RestoreState(exportedConeSettings.GnssSettings);
			ToastNotificationPost.SendSuccess(string.Format(Properties.Resources.Message_ImportedSettingsFileFormat, settingsFile), Properties.Resources.SettingsReceived);
			// The file is saved after the success toast, so a failure while writing it still
			// reaches the catch block and its error message.
			exportedConeSettings.ConeSettings.Save(_coneDevice.GetSettingsPath());
			message?.UpdateProgress(100);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex);
			UserNotificationPost.SendError(ex.Message, string.Format(Resource.FailedToPushFormat, $"{_coneDevice.DisplayName}{Resource.Settings}"));
		}
		finally
		{
			if (message is not null)
				await message.DisposeAsync().ConfigureAwait(false);
			if (restore)
				await _coneDevice.RestoreAsync().ConfigureAwait(false);
		}
	}
	ExportedConeSettings? TryGetExportedSettingsFromFile(FilePath file)
	{
		try
		{
			var text = File.ReadAllText(file);
			var exportedConeSettings = ExportedConeSettings.Deserialize(text);
			// Any read or parse failure yields null, and so does a file without a cone section.
			return exportedConeSettings.ConeSettings is null ? null : exportedConeSettings;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to deserialize exported settings");
			return null;
		}
	}
	IPersistableSettingPanelProvider? TryGetGnssSettingsProvider()
	{
		// Matches the plugin by exact name and casts with as, so a missing plugin, or one that is
		// not an IPersistableSettingPanelProvider, gives null.
		return _pluginAccessor.Plugins.SettingsProviderServices.AllServices.FirstOrDefault(s => s.Plugin.Name == "GnssAttachment")?.ServiceInterface as IPersistableSettingPanelProvider;
	}
}
