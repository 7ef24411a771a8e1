/*
 * Hosts the AB line capture screen inside the harvest setup wizard. CreateViewModel builds and
 * keeps the view model, seeds its navigation direction from the payload and subscribes to its
 * validity changes, which are re-raised to the wizard. IsValid, CanGoBack and the move handlers
 * then delegate to that view model.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Gnss.Plugin.ViewModels;
using ELBELIA.Gnss.Plugin.Views;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Gnss.Plugin;

public class HarvestAbLineCaptureSetupViewProvider : HarvestSetupViewProvider
{
    private readonly HarvestSetupPayload _payload;
    private HarvestAbLineCaptureSetupViewModel? _viewModel;

    public HarvestAbLineCaptureSetupViewProvider(HarvestSetupPayload payload, IViewFactory viewFactory,
        IViewModelLocator viewModelLocator) : base(viewFactory, viewModelLocator)
    {
        _payload = payload ?? throw new ArgumentNullException(nameof(payload));
    }

    /// <summary>
    /// The screen reports itself invalid until the view model has been created.
    /// </summary>
    public override bool IsValid => _viewModel?.IsValid ?? false;

    protected override IViewModel CreateViewModel(IViewModelLocator viewModelLocator)
    {
        // The view model is fetched for the harvest setup context and kept so the other members
        // can delegate to it.
        _viewModel = viewModelLocator.GetViewModel<HarvestAbLineCaptureSetupViewModel>(MirusViewContext.HarvestSetup);
        _viewModel.NavigationDirection = _payload.NavigationData.CurrentPrimaryDirection;
        _viewModel.ValidityChanged += OnValidityChanged;
        return _viewModel;
    }

    protected override IView CreateView(IViewFactory viewFactory)
    {
        return viewFactory.CreateView<HarvestAbLineCaptureSetupView>();
    }

    private void OnValidityChanged(object sender, EventArgs e)
    {
        // Forward ViewModel events to HarvestViewModel.
        RaiseValidityChanged();
    }

    #region Implementation of IHarvestSetupViewProvider

    public override string Caption => Properties.Resources.Harvest_AB_Line_Capture;

    /// <summary>
    /// Both move handlers need CreateViewModel to have run first, because they use _viewModel
    /// without a null check.
    /// </summary>
    public override async ValueTask OnMoveNext(HarvestSetupAction setupAction)
    {
        var result = await _viewModel.MoveNext();
        setupAction.Handled = result;
    }

    public override void OnMovePrevious(HarvestSetupAction args)
    {
        args.Handled = _viewModel!.MovePrevious();
    }

    public override bool CanGoBack()
    {
        // Going back is allowed while no view model exists yet.
        return _viewModel?.CanGoBack() ?? true;
    }

    #endregion
}
