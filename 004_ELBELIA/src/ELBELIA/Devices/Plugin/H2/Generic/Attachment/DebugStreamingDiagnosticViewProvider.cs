/*
 * Supplies a diagnostics view titled "Debug". CreateView asks the base class's ViewFactory for a
 * DebugStreamingDiagnosticView and binds it to a new view model that wraps the Tpdo4Command given
 * at construction.
 */
namespace ELBELIA.Devices.Plugin.H2.Generic.Attachment;

using System.Diagnostics;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices.Plugin.H2.Generic.ViewModels;
using ELBELIA.Devices.Plugin.H2.Generic.Views;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;

public class DebugStreamingDiagnosticViewProvider : DiagnosticViewProvider
{
    private readonly Tpdo4Command _module;

    public DebugStreamingDiagnosticViewProvider(Tpdo4Command module,
        IViewFactory viewFactory,
        IViewModelLocator viewModelLocator,
        ILoggerFactory loggerFactory) : base(viewFactory,
        viewModelLocator,
        loggerFactory)
    {
        this._module = module;
    }

    public override string DisplayName => "Debug";

    public override ButtonIcons Icon => ButtonIcons.Debug;

    public override bool IsAdvancedEnabled { get; set; }

    /// <summary>
    /// 10 is one above the actuator provider's 9.
    /// </summary>
    public override int SortOrder => 10;

    protected override IView CreateView()
    {
        var viewModel = new DebugStreamingDiagnosticViewModel(this._module);
        // Uses the factory held by the base class instead of keeping its own field.
        var view = base.ViewFactory.CreateView<DebugStreamingDiagnosticView>();
        view.BindViewModel(viewModel);
        return view;
    }
}
