/*
 * Presents the spray-mode step of harvest setup and decides whether the user may move past it. The
 * view model is fetched once from the locator and cached, and OnMoveNext reads that cached
 * instance, so CreateViewModel must have run before the user moves on. OnMoveNext first checks
 * auto mode against the GNSS attachment and the target drive speed, then requires an active
 * treatment ID. The first check that fails shows a warning, marks the action handled and returns.
 * Settings are saved and the base step advanced only when every check passes.
 */
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.Properties;
using ELBELIA.Sprayer.ViewModels;
using ELBELIA.Sprayer.Views;

using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;

using Microsoft.Extensions.DependencyInjection;

using System.Threading.Tasks;

#pragma warning disable CS1591
namespace ELBELIA.Sprayer;

public class SprayModeSetup : HarvestSetupViewProvider
{
    #region Instance Data

    private readonly IViewModelLocator _locator;
    private readonly ISprayerDevice _sprayer;
    private readonly IViewFactory _viewFactory;

    private SprayModeSetupViewModel? _viewModel;

    #endregion Instance Data

    #region Constructor

    /// <summary>
    /// The sprayer is resolved by its key, so this gets the device registered under
    /// SprayerDeviceComposition's key rather than any unkeyed ISprayerDevice.
    /// </summary>
    public SprayModeSetup(
        [FromKeyedServices(SprayerDeviceComposition.SPRAYERDEVICE_SERVICE_KEY)]ISprayerDevice sprayer,
        IViewFactory viewFactory, IViewModelLocator locator)
        : base(viewFactory, locator)
    {
        _sprayer = sprayer;
        _viewFactory = viewFactory;
        _locator = locator;
    }

    #endregion Constructor

    #region Properties

    public override string Caption => Resources.Applicator_Configuration;

    /// <inheritdoc />
    public override bool IsValid => true;

    #endregion Properties

    #region Methods

    protected override IView CreateView(IViewFactory viewFactory)
    {
        return _viewFactory.CreateView<SprayModeSetupView>();
    }

    protected override IViewModel CreateViewModel(IViewModelLocator viewModelLocator)
    {
        // ??= keeps one view model for the life of this provider, so the values the user entered
        // are the ones OnMoveNext later validates and saves.
        return _viewModel ??= _locator.GetViewModel<SprayModeSetupViewModel>(MirusViewContext.HarvestSetup);
    }

    public override async ValueTask OnMoveNext(HarvestSetupAction setupAction)
    {
        if (_viewModel.IsAutoMode && _sprayer.GnssAttachment == null)
        {
            await UserNotification.ShowWarning(Resources.Auto_mode_can_only_be_used_if_a_GNSS_attachment_is_enabled, Resources.Invalid_Application_Mode);
            setupAction.Handled = true;
            return;
        }
        if (_viewModel.IsAutoMode && _viewModel.TargetDriveSpeedIsInvalid)
        {
            await UserNotification.ShowWarning(Resources.You_must_enter_a_valid_target_drive_speed, Resources.InvalidTargetDriveSpeed);
            setupAction.Handled = true;
            return;
        }
        // A null list makes the lifted comparison false, so a null list and an empty list both
        // take the else branch, whose warning adds how to get treatments from an imported map.
        if (_viewModel.AvailableTreatmentIds?.Count > 0)
        {
            if (string.IsNullOrEmpty(_viewModel.ActiveTreatmentId))
            {
                setupAction.Handled = true;
                await UserNotification.ShowWarning(Resources.A_treatment_ID_must_be_selected_before_entering_Field_Apply, Resources.Missing_Treatment_ID);
                return;
            }
        }
        else if (string.IsNullOrEmpty(_viewModel.ActiveTreatmentId))
        {
            setupAction.Handled = true;
            await UserNotification.ShowWarning(Resources.A_treatment_ID_must_be_selected_before_entering_Field_Apply + " " + Resources.After_importing_a_map_with_treatments_go_to_Maps_and_click_Applicator_Setup_on_the_map_to_configure, Resources.Missing_Treatment_ID);
            return;
        }
        // Saving happens only here, after every check has passed, so a rejected step returns early
        // without saving.
        await _viewModel.SaveSettings();
        
        await base.OnMoveNext(setupAction);
    }

    #endregion Methods
}
