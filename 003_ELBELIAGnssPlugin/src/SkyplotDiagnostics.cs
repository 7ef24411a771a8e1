/*
 * Adds a sky plot entry to the diagnostics views, with the GNSS icon and sort order 2. CreateView
 * creates a SkyPlotView and binds a SkyPlotViewModel requested with the CleanOnMain context;
 * IsAdvancedEnabled is a plain settable override with no logic of its own.
 */
using ELBELIA.Alta.Plugins;
using ELBELIA.Gnss.Plugin.ViewModels;
using ELBELIA.Gnss.Plugin.Views;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin;

internal sealed class SkyplotDiagnostics : DiagnosticViewProvider
{
    public SkyplotDiagnostics(IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
        : base(viewFactory, viewModelLocator, loggerFactory)
    {
    }

    public override ButtonIcons Icon => ButtonIcons.Gnss;

    public override string DisplayName => Properties.Resources.Sky_Plot;

    public override int SortOrder => 2;

    public override bool IsAdvancedEnabled { get; set; }

    protected override IView CreateView()
    {
        var view = ViewFactory.CreateView<SkyPlotView>();
        var viewModel = ViewModelLocator.GetViewModel<SkyPlotViewModel>(ViewContext.CleanOnMain);
        view.BindViewModel(viewModel);

        return view;
    }
}
