/*
 * Hosts a harvest field screen whose inner content switches between three views: the quad field
 * view, an A point capture view and a projected field view. On appearing it reads a stored capture
 * flag. If the flag is set, it is cleared and the A point capture wizard is shown; otherwise the
 * quad view appears when cached AB lines exist, and a warning toast appears when none do.
 * Capturing and accepting an A point feed a lazily created HarvestAbLineCapture, whose events
 * refresh the projected view and the field observer and finally switch back to the quad view. Each
 * inner view is built once, cached in a field and put back on later requests.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Gnss.Plugin.Properties;
using ELBELIA.Gnss.Plugin.Views;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class QuadFieldHostViewModel : ScreenViewModel<QuadFieldHostMessage>, IScreenChangeMessageDefaultProvider
{
    private readonly IAsyncDispatcher _dispatcher;
    private readonly IGnssPlugin _gnssPlugin;
    /// <summary>
    /// Lazy, so the capture object and its two event subscriptions are set up on the first access
    /// of Value.
    /// </summary>
    private readonly Lazy<HarvestAbLineCapture> _harvestAbLineCapture;
    /// <summary>
    /// The three view fields hold views built on first display; they stay null until then, which
    /// the handlers and Dispose check for.
    /// </summary>
    private HarvestAPointCaptureView _harvestAPointCaptureView;
    private readonly ILoggerFactory _loggerFactory;
    private readonly INavigator _navigator;
    private ProjectedFieldView _projectedFieldView;
    private QuadFieldView _quadFieldView;
    private readonly IMapStorageAccess _storageAccess;
    private readonly IViewFactory _viewFactory;
    private readonly IViewModelLocator _viewModelLocator;

    /// <summary>
    /// The view currently shown inside the host; this class always assigns it through the
    /// dispatcher.
    /// </summary>
    [ObservableProperty] private IView _innerContent;

    public QuadFieldHostViewModel(IGnssPlugin gnssPlugin,
                                  IMapStorageAccess mapStorageAccess, INavigator navigator,
                                  IAsyncDispatcher dispatcher,
                                  IViewFactory viewFactory, IViewModelLocator viewModelLocator,
                                  ILoggerFactory loggerFactory) : base(
        loggerFactory)
    {
        _gnssPlugin = gnssPlugin ?? throw new ArgumentNullException(nameof(gnssPlugin));
        _storageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
        _navigator = navigator ?? throw new ArgumentNullException(nameof(navigator));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
        _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        _harvestAbLineCapture = new Lazy<HarvestAbLineCapture>(() =>
        {
            var result = new HarvestAbLineCapture(_gnssPlugin, _storageAccess, _navigator, _loggerFactory.CreateLogger<HarvestAbLineCapture>());
            result.ProjectedAbLineUpdated += OnProjectedAbLineUpdated;
            result.AbLineFinalized += OnAbLineFinalized;

            return result;
        });
    }

    IScreenChangeMessage IScreenChangeMessageDefaultProvider.CreateScreenMessage()
    {
        return new QuadFieldHostMessage();
    }

    public override async Task OnAppeared(QuadFieldHostMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);
        // The flag is reset before the wizard is shown, so a later appearance goes to the normal
        // field view unless the flag is set again.
        var reselectABLine = await _storageAccess.Storage.GetHarvestAbLineCaptureFlag();
        if (reselectABLine)
        {
            await _storageAccess.Storage.SaveHarvestAbLineCaptureFlag(false);
            await DisplayHarvestAbLineWizard();
        }
        else
        {
            // With no AB lines the inner content is left as it was, and only the warning is shown.
            var abLines = await _storageAccess.CachedStorage.TryGetABLines();
            if (abLines.Length == 0)
            {
                await ToastNotification
                      .ShowWarning(Resources.No_AB_Line_exists_for_this_map__Please_create_an_AB_Line_for_this_map_or_disable_the_GNSS_plugin_if_not_needed_,
                                   Resources.Error_Loading_Quad_View_Field);
            }
            else
            {
                await DisplayFieldView();
            }
        }
    }

    private async Task DisplayFieldView()
    {
        // The first call builds the view together with its view model and lifecycle; later calls
        // just put the cached view back.
        if (_quadFieldView == null)
        {
            var winViewBuilder = new WinViewBuilder(_viewFactory, _viewModelLocator);
            var viewModel = _viewModelLocator.GetViewModel<QuadFieldViewModel>(MirusViewContext.Harvest)
                                             .DisposeWith(this);
            var (view, onAppeared) = await winViewBuilder.InitializeViewWithLifecycle(_viewFactory.CreateView<QuadFieldView>(), viewModel)
                                                         .ConfigureAwait(false);
            // Content is set on the dispatcher before onAppeared is awaited, so the appeared hook
            // runs with the view already in place.
            await _dispatcher.InvokeAsync<IView>(() => InnerContent = view);
            await onAppeared.ConfigureAwait(false);
            _quadFieldView = (QuadFieldView)view;
        }
        else
        {
            await _dispatcher.InvokeAsync<IView>(() => InnerContent = _quadFieldView);
        }
    }

    private async Task DisplayProjectedFieldView()
    {
        if (_projectedFieldView == null)
        {
            var winViewBuilder = new WinViewBuilder(_viewFactory, _viewModelLocator);
            var viewModel = _viewModelLocator.GetViewModel<SpatialFieldViewModel>(MirusViewContext.Harvest)
                                             .DisposeWith(this);
            // The new view is seeded with the current projected line, plot dimensions and map
            // size; later line changes reach it through OnProjectedAbLineUpdated and
            // OnAPointAccepted.
            viewModel.InitializeField(new[] { _harvestAbLineCapture.Value.ProjectedAbLine },
                                      _harvestAbLineCapture.Value.PlotDimensions,
                                      _harvestAbLineCapture.Value.MapInfo.MapSize);
            var (view, onAppeared) = await winViewBuilder.InitializeViewWithLifecycle(_viewFactory.CreateView<ProjectedFieldView>(), viewModel)
                                                         .ConfigureAwait(false);
            await _dispatcher.InvokeAsync<IView>(() => InnerContent = view);
            await onAppeared.ConfigureAwait(false);
            _projectedFieldView = (ProjectedFieldView)view;
        }
        else
        {
            await _dispatcher.InvokeAsync<IView>(() => InnerContent = _projectedFieldView);
        }
    }

    private async Task DisplayHarvestAbLineWizard()
    {
        if (_harvestAPointCaptureView == null)
        {
            var winViewBuilder = new WinViewBuilder(_viewFactory, _viewModelLocator);
            var viewModel = _viewModelLocator.GetViewModel<HarvestAPointCaptureViewModel>(MirusViewContext.Harvest);
            // This view model is not tied to the host with DisposeWith; Dispose releases it
            // explicitly through the cached view.
            viewModel.APointCaptured += OnAPointCaptured;
            viewModel.APointAccepted += OnAPointAccepted;
            var (view, onAppeared) = await winViewBuilder.InitializeViewWithLifecycle(_viewFactory.CreateView<HarvestAPointCaptureView>(), viewModel).ConfigureAwait(false);
            await _dispatcher.InvokeAsync<IView>(() => InnerContent = view);
            await onAppeared.ConfigureAwait(false);
            _harvestAPointCaptureView = (HarvestAPointCaptureView)view;
        }
        else
        {
            var viewModel = _harvestAPointCaptureView.ViewModel;
            if (viewModel != null)
            {
                // Handlers are removed before being added again, so re-showing the wizard after
                // OnAPointAccepted has detached them leaves exactly one subscription each.
                viewModel.APointCaptured -= OnAPointCaptured;
                viewModel.APointAccepted -= OnAPointAccepted;
                viewModel.APointCaptured += OnAPointCaptured;
                viewModel.APointAccepted += OnAPointAccepted;
            }

            await _dispatcher.InvokeAsync<IView>(() => InnerContent = _harvestAPointCaptureView);
        }
    }

    private async void OnProjectedAbLineUpdated(object sender, AsyncEventArgs e)
    {
        // Updates that arrive before the projected view exists are dropped; the view takes the
        // current line when it is first built.
        if (_projectedFieldView == null)
        {
            return;
        }

        // The view's field creator is updated at once, while the field observer update runs inside
        // e.HandleAsync.
        _projectedFieldView.ViewModel.FieldCreator.UpdateAbLines(new[] { _harvestAbLineCapture.Value.ProjectedAbLine });
        await e.HandleAsync(async () =>
               {
                   await _gnssPlugin.FieldObserver.UpdateAbLines(new[] { _harvestAbLineCapture.Value.ProjectedAbLine });
               });
    }

    private async void OnAbLineFinalized(object sender, AsyncEventArgs e)
    {
        // Unsubscribes itself, so a later finalize event from the same capture object does not
        // switch views again.
        _harvestAbLineCapture.Value.AbLineFinalized -= OnAbLineFinalized;
        await e.HandleAsync(async () =>
               {
                   await DisplayFieldView();
               });
    }

    private async void OnAPointAccepted(object sender, AsyncEventArgs e)
    {
        // Stops listening to the A point view model once the point is accepted;
        // DisplayHarvestAbLineWizard attaches the handlers again if the wizard is shown later.
        var viewModel = _harvestAPointCaptureView?.ViewModel;
        if (viewModel != null)
        {
            viewModel.APointCaptured -= OnAPointCaptured;
            viewModel.APointAccepted -= OnAPointAccepted;
        }

        // The field observer gets the projected line first. The update after the view is shown
        // covers a cached view, which skips InitializeField.
        await _gnssPlugin.FieldObserver.UpdateAbLines(new[] { _harvestAbLineCapture.Value.ProjectedAbLine });
        await e.HandleAsync(async () =>
               {
                   await DisplayProjectedFieldView();
               });

        _projectedFieldView?.ViewModel.FieldCreator.UpdateAbLines(new[] { _harvestAbLineCapture.Value.ProjectedAbLine });
    }

    private void OnAPointCaptured(object sender, APointCapturedEventArgs e)
    {
        // Hands the captured point and plot to the capture object, which recomputes the projected
        // line from them.
        _harvestAbLineCapture.Value.ResetAPoint(e.APoint, e.APlot);
    }

    protected override void Dispose(bool disposing)
    {
        // Reading Value here creates the capture object if it was never used; the cached views'
        // view models are disposed before the base class runs.
        _harvestAbLineCapture.Value?.Dispose();
        _harvestAPointCaptureView?.ViewModel?.Dispose();
        _projectedFieldView?.ViewModel?.Dispose();
        _quadFieldView?.ViewModel?.Dispose();
        base.Dispose(disposing);
    }
}
