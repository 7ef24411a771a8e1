/*
 * A harvest setup step for the cone planter that supplies no view and no view model and always
 * reports itself as valid. Moving past it is blocked with a warning when the cone has no GNSS
 * attachment; otherwise the base class handles the move.
 */
using System.Threading.Tasks;
using ELBELIA.Alta.Plugins;
using ELBELIA.Cone.Device;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Cone;

public class PlantingModeSetup : HarvestSetupViewProvider
{
    private readonly IConeDevice _cone;

    public PlantingModeSetup(IConeDevice cone, IViewFactory viewFactory, IViewModelLocator viewModelLocator) :
        base(viewFactory, viewModelLocator)
    {
        _cone = cone;
    }

    public override string Caption => Properties.Resources.Cone_Configuration;

    //View Model is not managed by this session, validity isn't relevant.
    public override bool IsValid => true;

    protected override IView? CreateView(IViewFactory viewFactory)
    {
        return null;
    }

    protected override IViewModel? CreateViewModel(IViewModelLocator viewModelLocator)
    {
        return null;
    }

    public override async ValueTask OnMoveNext(HarvestSetupAction setupAction)
    {
        if (_cone.GnssAttachment == null)
        {
            await UserNotification.ShowWarning(
                Properties.Resources.The_cone_planter_mode_can_only_be_used_if_a_GNSS_attachment_is_enabled,
                Properties.Resources.Invalid_Planting_Mode);

            // The action is marked handled and the method returns before calling base.OnMoveNext,
            // so the base class never processes this move.
            setupAction.Handled = true;
            return;
        }

        await base.OnMoveNext(setupAction);
    }
}
