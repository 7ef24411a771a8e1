/*
 * View model for the spray mode setup screen, which lets the user pick Auto or Manual mode, a
 * target drive speed and the active treatment. OnAppeared loads the current values from the map
 * provider, and SaveSettings writes them back to the device and the provider. The two mode flags
 * share a single SprayMode field, so they always read as opposites. The drive speed setting view
 * model is created on first use from the device's target drive speed property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Maps;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Sprayer.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class SprayModeSetupViewModel: ScreenViewModel<SprayModeSetupMessage>, IScreenChangeMessageDefaultProvider
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ISprayerDevice _sprayer;
    private readonly ISprayerMapProvider _sprayerMapProvider;
    
    [ObservableProperty]
    private string? _activeTreatmentId;

    [ObservableProperty]
    private IReadOnlyList<string>? _availableTreatmentIds;

    private DeviceSettingViewModel? _driveSpeedSettingViewModel;


    private SprayMode _sprayMode;

    public SprayModeSetupViewModel(ISprayerMapProvider sprayerMapProvider, ISprayerDevice sprayerDevice, ILoggerFactory loggerFactory)
    {
        _sprayerMapProvider = sprayerMapProvider ?? throw new ArgumentNullException(nameof(sprayerMapProvider));
        _sprayer = sprayerDevice ?? throw new ArgumentNullException(nameof(sprayerDevice));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    public override async Task OnAppeared(SprayModeSetupMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);
        // Anything other than Auto from the provider shows as Manual, since the two flags share
        // one field.
        IsAutoMode = await _sprayerMapProvider.GetSprayMode().ConfigureAwait(false) == SprayMode.Auto;
        DriveSpeedSettingViewModel.Value = await _sprayerMapProvider.GetTargetDriveSpeed().ConfigureAwait(false);
        await InitializeTreatmentIds().ConfigureAwait(false);
    }
    
    public DeviceSettingViewModel DriveSpeedSettingViewModel =>
        _driveSpeedSettingViewModel ??= DeviceSettingViewModel.GetViewModel(_sprayer.TargetDriveSpeedProperty, loggerFactory: _loggerFactory);

    public bool IsAutoMode
    {
        get => _sprayMode == SprayMode.Auto;
        set
        {
            // SetProperty raises the change for IsAutoMode, and the opposite flag is raised by
            // hand only when the mode really changed.
            if (SetProperty(ref _sprayMode, value ? SprayMode.Auto : SprayMode.Manual))
                OnPropertyChanged(nameof(IsManualMode));
        }
    }

    public bool IsManualMode
    {
        get => _sprayMode == SprayMode.Manual;
        set
        {
            if (SetProperty(ref _sprayMode, value ? SprayMode.Manual : SprayMode.Auto))
                OnPropertyChanged(nameof(IsAutoMode));
        }
    }
    
    /// <summary>
    /// Reads true while the setting view model has never been created, and does so without creating
    /// it.
    /// </summary>
    public bool TargetDriveSpeedIsInvalid => _driveSpeedSettingViewModel is null || DriveSpeedSettingViewModel.IsInvalid;
        

    IScreenChangeMessage IScreenChangeMessageDefaultProvider.CreateScreenMessage() => new SprayModeSetupMessage();

    /// <summary>
    /// With no selectable IDs, or a null list, only a warning is logged and both properties keep
    /// their old values. A single ID is always made active. With two or more, the stored active ID
    /// is used only if it is in the list; otherwise ActiveTreatmentId keeps its previous value.
    /// </summary>
    public async Task InitializeTreatmentIds()
    {
        var treatmentIds = await _sprayerMapProvider.GetSelectableTreatmentIds().ConfigureAwait(false);
        if (treatmentIds?.Count > 0)
        {
            AvailableTreatmentIds = treatmentIds;
            if (AvailableTreatmentIds.Count > 1)
            {
                var activeTreatmentId = await _sprayerMapProvider.GetActiveTreatmentId().ConfigureAwait(false);
                if (activeTreatmentId is not null && AvailableTreatmentIds.Contains(activeTreatmentId))
                {
                    ActiveTreatmentId = activeTreatmentId;
                }
            }
            else
            {
                ActiveTreatmentId = AvailableTreatmentIds.First();
            }
            
        }
        else
        {
            Logger.LogWarning("No treatment IDs have been configured previously.");
        }
    }

    public async Task SaveSettings()
    {
        // The mode goes to the device first; the drive speed is saved only in Auto mode, and the
        // treatment ID is saved in either mode, even when null.
        _sprayer.SprayMode = _sprayMode;
        if(_sprayMode == SprayMode.Auto)
        await DriveSpeedSettingViewModel.Save().ConfigureAwait(false);
        await _sprayerMapProvider.SaveActiveTreatmentId(this.ActiveTreatmentId).ConfigureAwait(false);
    }
}
