/*
 * First step of the wizard, where the user names a field layout and enters its width and length in
 * display units. Reset fills these inputs from the parent's plot dimensions, or from the stored
 * map info when those are unset, and records them as the baseline for HasChanges. Each change to
 * the name, length or width runs Invalidate, which refreshes HasChanges and the command states.
 * Moving on through Next or ChangeFieldDimensions converts the inputs to device units, saves the
 * map info and sets the parent's plot dimensions before the next step is loaded. Reusing an
 * existing layout name needs the user's confirmation first.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVEREN.Common.Units;
using DorneBex.Mvvm.Notification;
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.Views;
using ELBELIA.Gnss.Plugin.Properties;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin.ViewModels;
public partial class FieldLayoutStep1 : ABLineWizardStep
{
    private readonly IApplicationSettingsManager _applicationSettingsManager;
    private readonly IMapStorageAccess _mapStorageAccess;
    private readonly IViewFactory _viewFactory;
    private readonly IViewModelLocator _viewModelLocator;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Step to return to on Back; when null, CanGoBack is false.
    /// </summary>
    private readonly ABLineWizardStep _previous;

    [ObservableProperty] private double? _fieldLength;
    [ObservableProperty] private string _fieldName;
    [ObservableProperty] private string _fieldNameErrorMsg;
    [ObservableProperty] private double? _fieldWidth;
    [ObservableProperty] private string _fieldWidthUnits;
    [ObservableProperty] private bool _hasChanges;
    /// <summary>
    /// Baseline in display units, set by Reset; the current inputs are compared against it to
    /// compute HasChanges.
    /// </summary>
    private double? _originalFieldLength;
    private double? _originalFieldWidth;
    /// <summary>
    /// Set only when the user confirms overwriting an existing layout name, so the repeated Next
    /// call can go on.
    /// </summary>
    private bool _overWriteField;
    [ObservableProperty] private bool _showFieldName;

    public FieldLayoutStep1(FieldABLineWizardViewModel parent, IApplicationSettingsManager applicationSettingsManager, IMapStorageAccess mapStorageAccess, IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory, ABLineWizardStep previous = null)
		: base(parent, loggerFactory)
    {
        _applicationSettingsManager = applicationSettingsManager ?? throw new ArgumentNullException(nameof(applicationSettingsManager));
        _mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
        _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
        _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _previous = previous;

        // Width is shown in the plot length unit too, which is why GetPlotDimensions converts it
        // from the length unit to the width unit.
        FieldWidthUnits = DevicePropertyFormatter.ConvertToDisplayUnitsShort(MapUnits.PlotLength);

        ShowFieldName = true;
    }

    public async Task<PlotDimension> GetPlotDimensions()
    {
        // Invalid input returns the parent's current dimensions without reading storage; for
        // example, a width of 0 leaves Parent.PlotDimensions as the result.
        if ((FieldWidth == null || FieldWidth <= 0) ||
            (FieldLength == null || FieldLength <= 0))
        {
            return Parent.PlotDimensions;
        }

        // The cached map info object is changed in place, and the plot dimensions are then read
        // back from the same cached storage; nothing is saved here.
        var mapInfo = await _mapStorageAccess.CachedStorage.GetMapInfo().ConfigureAwait(false);
        mapInfo.AlleyLength = 0;

        // The display value is first turned into plot length device units, then converted from the
        // length default unit to the width default unit.
        mapInfo.PlotWidth = UnitConverter.ConvertValue(
            DevicePropertyFormatter.ConvertBackToDeviceUnits(FieldWidth.Value, MapUnits.PlotLength),
            MapUnits.PlotLength.DefaultUnit, MapUnits.PlotWidth.DefaultUnit);
        mapInfo.PlotLength = DevicePropertyFormatter.ConvertBackToDeviceUnits(FieldLength.Value, MapUnits.PlotLength);
        mapInfo.Description = FieldName;

        var plotDimensions = await _mapStorageAccess.CachedStorage.GetPlotDimensions().ConfigureAwait(false);
        Logger.LogInformation("Creating a field boundary {Field} with width {Width:N1} and length {Length:N1} m",
            FieldName, mapInfo.FieldWidth, mapInfo.FieldDepth);
        return plotDimensions;
    }

    public Task Reset()
    {
        return Reset(Parent.PlotDimensions);
    }

    public async Task Reset(PlotDimension plotDimensions)
    {
        var info = await _mapStorageAccess.CachedStorage.GetMapInfo().ConfigureAwait(false);
        FieldName = info.Description;
        double length;
        double width;
        // A default PlotDimension means no dimensions are set, so the map info's field depth (used
        // as length) and field width are taken instead.
        if (plotDimensions.Equals(default(PlotDimension)))
        {
            length = info.FieldDepth;
            width = info.FieldWidth;
        }
        else
        {
            length = plotDimensions.Length;
            width = plotDimensions.Width;
        }

        FieldLength = DevicePropertyFormatter.GetConvertedValueInDisplayUnits(MapUnits.PlotLength, length);
        FieldWidth = DevicePropertyFormatter.GetConvertedValueInDisplayUnits(MapUnits.PlotLength, width);

        // The property setters above already ran Invalidate against the old baseline; running it
        // again after the baseline update leaves HasChanges false unless a value is null.
        _originalFieldLength = FieldLength;
        _originalFieldWidth = FieldWidth;
        Invalidate();
    }

    public async Task UpdatePlotDimensions()
    {
        var dimensions = await GetPlotDimensions().ConfigureAwait(false);
        // A default result skips the save, so the map info and the parent's dimensions stay
        // unchanged.
        if (dimensions.Equals(default(PlotDimension))) return;

        var mapInfo = await _mapStorageAccess.CachedStorage.GetMapInfo().ConfigureAwait(false);
        mapInfo.Description = FieldName;
        await _mapStorageAccess.Storage.UpdateMapInfo(mapInfo).ConfigureAwait(false);
        Parent.PlotDimensions = dimensions;
    }

    protected override Task Back()
    {
        Dispose();
        return Parent.LoadStep(_previous);
    }

    protected override bool CanGoBack()
    {
        return _previous != null;
    }

    protected override bool CanGoNext()
    {
        // The name error is refreshed on every check, but an existing name does not block the
        // step; Next asks whether to overwrite it.
        FieldNameErrorMsg = FieldLayoutKmlFile.FieldLayoutExists(FieldName) ? Resources.already_exists : string.Empty;

        if ((FieldWidth == null || FieldWidth <= 0) || (FieldLength == null || FieldLength <= 0))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(FieldName))
        {
            return false;
        }

        // Any character listed by Path.GetInvalidFileNameChars blocks the step.
        if (FieldName.Any(ch => System.IO.Path.GetInvalidFileNameChars().Contains(ch)))
        {
            return false;
        }

        return true;
    }

    protected override Task<IView> CreateView()
    {
        return Task.FromResult<IView>(_viewFactory.CreateView<FieldLayoutStep1View>());
    }

    protected override async Task Next()
    {
        // Without confirmation, the warning is shown and this call stops; Yes sets _overWriteField
        // and runs Next again, and No does nothing.
        if (FieldLayoutKmlFile.FieldLayoutExists(FieldName) && !_overWriteField)
        {
            await UserNotification.ShowWarning(Resources.A_field_layout_with_this_name_already_exists__Overwrite_, Resources.Field_Layout_Exists,
                NotificationAction.ForAction(() =>
                {
                    _overWriteField = true;
                    return Next();
                }, Resource.Yes_Button_Text, true), NotificationAction.NoOp(Resource.No_Button_Text)).ConfigureAwait(false);

            return;
        }

        await UpdatePlotDimensions().ConfigureAwait(false);
        // Dimensions are saved before the next step is loaded, and this step is handed to
        // ABLineStep2 as its previous step.
        await Parent.LoadStep(new ABLineStep2(this, Parent, _applicationSettingsManager,_mapStorageAccess, _viewFactory, _viewModelLocator, _loggerFactory)).ConfigureAwait(false);
    }

    private bool CanChangeFieldDimensions()
    {
        return !(FieldLength == null || FieldLength <= 0) && !(FieldWidth == null || FieldWidth <= 0);
    }

    [RelayCommand(CanExecute = nameof(CanChangeFieldDimensions))]
    private async Task ChangeFieldDimensions()
    {
        await UpdatePlotDimensions().ConfigureAwait(false);
        // The current step is disposed before ABLineStep4 is loaded with no previous step.
        Parent.CurrentStep.Dispose();
        await Parent.LoadStep(new ABLineStep4(null, Parent, _applicationSettingsManager, _mapStorageAccess, _viewFactory, _viewModelLocator, _loggerFactory, false)).ConfigureAwait(false);
    }

    private void Invalidate()
    {
        // True when either value is missing or differs from the baseline; with a baseline of 100
        // by 50, typing a length of 120 gives true, and typing 100 again gives false.
        HasChanges = !FieldLength.HasValue || FieldLength != _originalFieldLength || !FieldWidth.HasValue || FieldWidth != _originalFieldWidth;
        InvalidateCommands();
    }

    protected override void InvalidateCommands()
    {
        // Re-queries CanChangeFieldDimensions so the command's enabled state follows the current
        // inputs.
        ChangeFieldDimensionsCommand.InvalidateCanExecute();
        base.InvalidateCommands();
    }

    partial void OnFieldLengthChanged(double? value)
    {
        Invalidate();
    }

    /// <summary>
    /// The name is not part of HasChanges, but changing it still refreshes the command states.
    /// </summary>
    partial void OnFieldNameChanged(string value)
    {
        Invalidate();
    }

    partial void OnFieldWidthChanged(double? value)
    {
        Invalidate();
    }
}
