/*
 * Sets up the sprayer for field application ("harvest"): it supplies the spray-mode setup screen,
 * decides whether a saved session may resume, and applies and checks the chosen mode before
 * application starts. GetResumeState and ConfigureHarvest read the same saved values through
 * ISprayerMapProvider (spray mode, target drive speed, treatment mapping), and ConfigureHarvest
 * also writes them back. Both check that the highest boom in the mapping is connected. The
 * constructor subscribes WhenCustomizeTrait to the trait provider. That handler marks some sprayer
 * data sources as repetitive, and ConfigureHarvest likewise sets the payload's IsRepetitiveData
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Maps;
using ELBELIA.Sprayer.Properties;
using ELBELIA.Sprayer.ViewModels;

using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Sprayer;

/// <summary>
/// Registered as transient, so each resolved instance adds its own CustomizeTrait subscription in
/// the constructor.
/// </summary>
[DorneBex.Core.Injectable(InjectAs.Transient)]
public class SprayerHarvestSetup: IHarvestSetup
{
    private readonly ILogger _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly ISprayerDevice _sprayer;
    private readonly ISprayerMapProvider _sprayerMapProvider;
    private readonly ITraitProvider _traitProvider;
    private readonly ITreatmentMapValidator _treatmentMapValidator;
    private readonly IViewFactory _viewFactory;
    private readonly IViewModelLocator _viewModelLocator;

    /// <summary>
    /// Every dependency is required; a null one throws ArgumentNullException before any field is
    /// used or the event is subscribed.
    /// </summary>
    public SprayerHarvestSetup(
        ISprayerDevice sprayer, 
        IServiceProvider serviceProvider, 
        ILogger<SprayerHarvestSetup> logger,
        ITreatmentMapValidator treatmentMapValidator,
        ISprayerMapProvider sprayerMapProvider,
        ITraitProvider traitProvider,
        IViewFactory viewFactory,
        IViewModelLocator viewModelLocator
        )
    {
        _sprayer = sprayer ?? throw new ArgumentNullException(nameof(sprayer));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof (serviceProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _treatmentMapValidator = treatmentMapValidator ?? throw new ArgumentNullException(nameof(treatmentMapValidator));
        _sprayerMapProvider = sprayerMapProvider ?? throw new ArgumentNullException(nameof(sprayerMapProvider));
        _traitProvider = traitProvider ?? throw new ArgumentNullException(nameof(traitProvider));
        _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
        _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
        // The handler stays attached for the provider's lifetime, since nothing here unsubscribes
        // it.
        _traitProvider.CustomizeTrait += WhenCustomizeTrait;
    }

    /// <summary>
    /// Always returns one screen. It is built from the injected view factory and view-model
    /// locator, not from the ones passed in, and the other arguments are not read.
    /// </summary>
    public Task<IReadOnlyList<IHarvestSetupViewProvider>> GetHarvestSetupScreens(IGeoMapStorage mapStorage,
        HarvestSetupPayload payload, IViewFactory viewFactory, IViewModelLocator viewModelLocator,
        ILoggerFactory loggerFactory)
    {
        var items = new List<IHarvestSetupViewProvider>
        {
            new SprayModeSetup(_sprayer, _viewFactory, _viewModelLocator)
        };

        return Task.FromResult(items as IReadOnlyList<IHarvestSetupViewProvider>);
    }

    /// <summary>
    /// Refuses a resume when the saved mode is missing, when a saved Auto mode has no GNSS
    /// attachment, or when the saved mapping needs more booms than are connected.
    /// </summary>
    public async Task<HarvestResumeState> GetResumeState(IGeoMapStorage mapStorage, HarvestSetupPayload payload)
    {
        // The setting's presence is checked on the map storage, but the mode itself is then read
        // through the map provider.
        var hasSetting = await mapStorage.HasSetting("SprayMode");
        SprayMode previousSprayMode;
        if (hasSetting)
        {
            previousSprayMode = await _sprayerMapProvider.GetSprayMode();
            if (_sprayer.GnssAttachment == null && previousSprayMode == SprayMode.Auto)
            {
                return new HarvestResumeState(false, Resources.Cannot_use_Auto_mode_when_a_GNSS_attachment_is_not_enabled);
            }
        }
        else
        {
            return new HarvestResumeState(false, Resources.Could_not_determine_the_Application_Mode_used_previously);
        }
        
        // Reads the mapping for the provider's ActiveTreatmentId property, whereas
        // ConfigureHarvest awaits GetActiveTreatmentId and rejects an empty one before mapping.
        var mapping = await _sprayerMapProvider.GetTreatmentMapping(_sprayerMapProvider.ActiveTreatmentId);
        // A null or empty mapping counts as boom 0 and passes.
        var maxBoomNumberConfigured = mapping?.Values.DefaultIfEmpty().Max() ?? 0;
        // Example: mapping values {1, 3, 4} give a maximum of 4; with ActiveBoomCount 3 the resume
        // is refused.
        if (maxBoomNumberConfigured > _sprayer.ActiveBoomCount)
        {
            return new HarvestResumeState(false, Resources.The_saved_treatment_mapping_has_more_booms_configured_than_are_currently_connected);
        }

        // An empty message goes with a successful resume.
        return new HarvestResumeState(true, string.Empty);
    }

    /// <summary>
    /// Failures are thrown as InvalidOperationException with a localized message, except a
    /// treatment-map conflict, which only notifies the user and lets setup finish.
    /// </summary>
    public async Task ConfigureHarvest(IGeoMapStorage mapStorage, HarvestSetupPayload payload, Action<string> messageNotifier)
    {
        if (payload.IsResume)  // we can assume we already have the right drive speed because it's set when we export/resume
        {
            // On a new session the mode already on the sprayer is used; only a resume overwrites
            // it with the saved one.
            _sprayer.SprayMode = await _sprayerMapProvider.GetSprayMode();
            if (_sprayer.SprayMode == SprayMode.Auto)
            {
                // only use the target speed from the map if the spray mode requires it
                var targetDriveSpeedProperty = _sprayer.TargetDriveSpeedProperty;
                var savedTargetDriveSpeed = await _sprayerMapProvider.GetTargetDriveSpeed();
                // Written through the property so that its setter logic runs; a Manual resume
                // leaves the current target speed as it is.
                await targetDriveSpeedProperty.SetValueAsync(savedTargetDriveSpeed).ConfigureAwait(false);
            }
        }
        _logger.LogInformation("Entering Field Apply using {0} mode", _sprayer.SprayMode);
        // Saved before the Auto checks below, so the mode stays stored even when one of them
        // throws.
        await _sprayerMapProvider.SaveSprayMode(_sprayer.SprayMode);

        if (_sprayer.SprayMode == SprayMode.Auto)
        {
            if (_sprayer.GnssAttachment == null)
            {
                throw new InvalidOperationException(Resources.Cannot_use_Auto_mode_when_a_GNSS_attachment_is_not_enabled);
            }

            // Auto mode needs AB lines in the map storage as well as a GNSS attachment.
            var hasAbLines = await mapStorage.HasABLines();
            if (!hasAbLines)
            {
                throw new InvalidOperationException(Resources.Cannot_use_Auto_mode_without_an_AB_Line_configured_Go_to_Maps_and_click_AB_Line_on_the_map_to_configure);
            }

            try
            {
                // Validate reports a bad speed by throwing, which is turned into a user-facing
                // InvalidOperationException.
                _sprayer.TargetDriveSpeedProperty.Validator.Validate(_sprayer.TargetDriveSpeed);
            }
            catch (PropertyValueValidationException)
            {
                throw new InvalidOperationException(Resources.You_must_enter_a_valid_target_drive_speed);
            }

            // Runs only after the GNSS null check above, which the button methods depend on.
            AddToggleSprayButton();

            _logger.LogInformation("Target drive speed is {0}", _sprayer.TargetDriveSpeed);
            await _sprayerMapProvider.SaveTargetDriveSpeed(_sprayer.TargetDriveSpeed);
        }
        else
        {
            // A stored speed of 0 marks a non-Auto session; on resume only Auto reads the saved
            // speed back.
            await _sprayerMapProvider.SaveTargetDriveSpeed(0);
        }
        
        // The GNSS check guards RemoveToggleSprayButton, which dereferences the attachment.
        if (_sprayer.SprayMode == SprayMode.Manual && _sprayer.GnssAttachment != null)
        {
            RemoveToggleSprayButton();

            ToastNotificationPost.Send(
                Resources.Manual_mode_is_being_used_even_though_a_GNSS_attachment_is_present_Use_the_remote_enter_to_start_stop_application_for_each_plot,
                Resources.Manual_Mode_Enabled, NotificationSeverity.Warning);
        }

        
        var treatmentId = await _sprayerMapProvider.GetActiveTreatmentId();
        // No treatment ID (the provider reads a missing one as empty) stops setup here, because the
        // mapping lookup and boom check below need one.
        if (string.IsNullOrEmpty(treatmentId))
        {
            throw new InvalidOperationException(Resources.A_treatment_ID_must_be_selected_before_entering_Field_Apply + " " +
                                                Resources.After_importing_a_map_with_treatments_go_to_Maps_and_click_Applicator_Setup_on_the_map_to_configure);
        }
        
        var mapping = await _sprayerMapProvider.GetTreatmentMapping(treatmentId);
        // The highest mapped boom must be connected, as the resume check asks.
        if (_sprayer.ActiveBoomCount < mapping.Values.DefaultIfEmpty().Max())
        {
            throw new InvalidOperationException(Resources.The_saved_treatment_mapping_has_more_booms_configured_than_are_currently_connected + " " +
                                                Resources.Go_to_Maps_and_click_Applicator_Setup_on_the_map_to_reconfigure);
        }

        // A failed validation hides the cycle button and raises an error notification, but does
        // not throw.
        if (!await _treatmentMapValidator.Validate(PatternDirection.Opposite))
        {
            // Resolved on demand from the service provider rather than injected.
            var cycleButton = _serviceProvider.GetRequiredService<ICycleButtonStateMachine>();
            cycleButton.IsVisible = false;
            string conflictMessage = Resources.Given_treatment_mapping_too_many_actuators_will_be_activated + " " +
                         Resources.Go_to_Maps_and_click_Applicator_Setup_on_the_map_to_resolve_the_treatment_mapping_conflict;
            UserNotificationPost.SendError(conflictMessage, Resources.TreatmentMappingConflict);
        }
        
        // Set on the caller's payload so it sees the flag after this method returns.
        payload.IsRepetitiveData = true;
        // Logs diagnostics and settings only once every check above has passed.
        WriteSettingsToLog();
    }

    // The quad field view buttons hold WPF colours: the button handling has methods of its own so that
    // ConfigureHarvest does not load WPF in a mode that shows no button.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void AddToggleSprayButton()
    {
        // Removing first keeps the list to one toggle button when Auto setup runs more than once.
        RemoveToggleSprayButton();
        _sprayer.GnssAttachment.QuadFieldViewButtons.Add(
            _viewModelLocator.GetViewModel<ToggleSprayButton>(MirusViewContext.Harvest));
    }

    /// <summary>
    /// Same NoInlining reason as AddToggleSprayButton.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void RemoveToggleSprayButton()
    {
        // Only the first ToggleSprayButton found is taken out.
        var sprayButton = _sprayer.GnssAttachment.QuadFieldViewButtons
            .FirstOrDefault(vm => vm is ToggleSprayButton);
        if (sprayButton != null)
        {
            // Disposed before it leaves the list.
            sprayButton.Dispose();
            _sprayer.GnssAttachment.QuadFieldViewButtons.Remove(sprayButton);
        }
    }

        /// <summary>
        /// Writes one line per non-empty property group, in the form "GROUP-\t[Name:value unit]
        /// [Name:value unit]". Null or empty input writes nothing, not even the leading blank line.
        /// </summary>
        private static void AppendDiagnostics(IReadOnlyList<CategorizedPropertyContainer<IDeviceDiagnostic>> diagnostics, StringBuilder sb)
        {
            if (diagnostics is not { Count: > 0 })
            {
                return;
            }

            sb.AppendLine();
            foreach (var diagnostic in diagnostics)
            {
                // A category heading is written only when the category has more than one group; a
                // single group's name stands alone.
                if (diagnostic.PropertyGroups.Count > 1)
                {
                    sb.AppendLine(diagnostic.CategoryName.ToUpper()); 
                }

                foreach (var setting in diagnostic.PropertyGroups)
                {
                    // Groups with no properties are dropped entirely, header included.
                    if (setting.Properties.Count == 0)
                    {
                        continue;
                    }

                    sb.Append(setting.GroupName.ToUpper() + "-\t");

                    foreach (var item in setting.Properties)
                    {
                        // Example: Name "Pressure", value "2.5", unit "bar" gives "[Pressure:2.5
                        // bar]". An empty unit leaves "Count:4 ", which Trim turns into
                        // "[Count:4]".
                        string val = item.Name + @":" + item.GetConvertedValueAsStringInDisplayUnits() + " " +
                                     item.DevicePropertyUnits.ConvertToDisplayUnitsShort();
                        sb.AppendFormat("[{0}] ", val.Trim());
                    }
                
                    sb.AppendLine();
                }
            }
        }
        
        /// <summary>
        /// Same layout and skipping rules as AppendDiagnostics, applied to device settings.
        /// </summary>
        private static void AppendSettings(IReadOnlyList<CategorizedPropertyContainer<IDeviceSetting>> settings, StringBuilder sb)
        {
            if (settings is not { Count: > 0 })
            {
                return;
            }

            sb.AppendLine();
            foreach (var set in settings)
            {
                if (set.PropertyGroups.Count > 1)
                {
                    sb.AppendLine(set.CategoryName.ToUpper()); 
                }

                foreach (var setting in set.PropertyGroups)
                {
                    if (setting.Properties.Count == 0)
                    {
                        continue;
                    }

                    sb.Append(setting.GroupName.ToUpper() + "-\t");

                    foreach (var item in setting.Properties)
                    {
                        string val = item.Name + @":" + item.GetConvertedValueAsStringInDisplayUnits() + " " +
                                     item.DevicePropertyUnits.ConvertToDisplayUnitsShort();
                        sb.AppendFormat("[{0}] ", val.Trim());
                    }
                
                    sb.AppendLine();
                }
            }
        }

        /// <summary>
        /// Writes three log entries from one builder: diagnostics of the sprayer and its attached
        /// devices, the sprayer's own settings, and each attached device's settings under its
        /// upper-cased name. The builder is cleared after each entry, and TrimEnd strips the
        /// trailing newlines.
        /// </summary>
        private void WriteSettingsToLog()
        {
            var builder = new StringBuilder();

            // Diagnostics of attached devices follow without a device-name header, unlike the
            // settings section below.
            AppendDiagnostics(_sprayer.Diagnostics, builder);

            if (_sprayer.AttachedDevices != null && _sprayer.AttachedDevices.Count > 0)
            {
                foreach (var device in _sprayer.AttachedDevices)
                {
                    AppendDiagnostics(device.Diagnostics, builder);
                }
            }

            _logger.LogInformation("Entering spray. Diagnostics: {0}", builder.ToString().TrimEnd());
            builder.Clear();

            AppendSettings(_sprayer.Settings, builder);

            _logger.LogInformation("Planter Settings: {0}", builder.ToString().TrimEnd());
            builder.Clear();

            if (_sprayer.AttachedDevices != null && _sprayer.AttachedDevices.Count > 0)
            {
                foreach (var device in _sprayer.AttachedDevices)
                {
                    // The name header is written even when the device has no settings to add.
                    builder.AppendFormat("{0}{1}", device.Name.ToUpper(), Environment.NewLine);
                    AppendSettings(device.Settings, builder);
                }
            }

            _logger.LogInformation("Additional settings: {0}", builder.ToString().TrimEnd());
            builder.Clear();
        }

        /// <summary>
        /// Marks a property as repetitive when it is one of the sprayer's data sources that the
        /// spray controller does not also list, or a dependency of such a source. The value is then
        /// gathered once, at the start of a save.
        /// </summary>
        private void WhenCustomizeTrait(object? sender, DevicePropertyTraitCustomizationEventArgs e)
        {
        // Another handler has already decided this property.
        if (e.Handled)
        {
            return;
        }

        // *** ONLY IF SPRAYER IS ENABLED ***
        if (_sprayer.IsEnabled is false)
        {
            // A disabled sprayer leaves every trait as it is.
            return;
        }
        
        // If property is a data source and is not from implement or its dependencies
        if (_sprayer.DataSources.Except(_sprayer.SprayController.DataSources).Any(
                dataSource => 
                    Equals(e.DeviceProperty, dataSource)
                    || dataSource.Dependencies?.Any(d => Equals(d, e.DeviceProperty)) == true) is false)
        {
            // Properties that belong to the spray controller, or are unrelated to the sprayer,
            // keep their default trait.
            return;
        }

        // This effectively means that non-implement data sources and its dependencies gathered once at start of save
        e.IsRepetitive = true;
        // Setting Handled makes later handlers that check the flag, as this one does first, leave
        // the property alone.
        e.Handled = true;
    }
}
