/*
 * Adds an NMEA console entry to the diagnostics views, with the info icon and sort order 3.
 */
using ELBELIA.Alta.Plugins;
using ELBELIA.Gnss.Plugin.ViewModels;
using ELBELIA.Gnss.Plugin.Views;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin;

internal sealed class NmeaConsoleDiagnostics : DiagnosticViewProvider
{
    public NmeaConsoleDiagnostics(IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
        : base(viewFactory, viewModelLocator, loggerFactory)
    {
    }

    public override ButtonIcons Icon => ButtonIcons.Info;

    public override string DisplayName => Properties.Resources.NmeaConsole;

    public override int SortOrder => 3;

    public override bool IsAdvancedEnabled { get; set; }

    /// <summary>
    /// FixedHeight is set through the view's dispatcher, so the change runs on the view's thread
    /// before the view model, requested with the CleanOnMain context, is bound.
    /// </summary>
    protected override IView CreateView()
    {
        var view = (NmeaConsoleView)ViewFactory.CreateView<NmeaConsoleView>();

        view.Dispatcher.Invoke(() => view.FixedHeight = true);

        var viewModel = ViewModelLocator.GetViewModel<NmeaConsoleViewModel>(ViewContext.CleanOnMain);
        view.BindViewModel(viewModel);

        return view;
    }
}
