/*
 * Adds an NTRIP diagnostics entry with a fixed "NTRIP" label and the device icon. Its sort order
 * is int.MaxValue, the largest possible value. CreateView binds an NtripInfoViewModel, obtained
 * with the CleanOnMain context, to a new NtripInfoView.
 */
using ELBELIA.Alta.Plugins;
using ELBELIA.Gnss.Plugin.ViewModels;
using ELBELIA.Gnss.Plugin.Views;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin;

public class NtripDiagnosticsProvider : DiagnosticViewProvider
{
    public NtripDiagnosticsProvider(IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory) 
        : base(viewFactory, viewModelLocator, loggerFactory)
    {
    }

    public override string DisplayName => @"NTRIP";

    public override ButtonIcons Icon => ButtonIcons.Device;

    public override bool IsAdvancedEnabled { get; set; }

    public override int SortOrder => int.MaxValue;

    protected override IView CreateView()
    {
        IView view = ViewFactory.CreateView<NtripInfoView>();
        var viewModel = ViewModelLocator.GetViewModel<NtripInfoViewModel>(ViewContext.CleanOnMain);
        view.BindViewModel(viewModel);
        return view;
    }
}
