/*
 * Settings panel leaf that shows the NMEA console in setup. OnCreateView builds the view and binds
 * a view model fetched with the Setup context. Dispose disposes that view model and clears the
 * reference. OnSelected fetches and binds a new view model when none is held and a view exists.
 */
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Gnss.Plugin.ViewModels;
using ELBELIA.Gnss.Plugin.Views;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin;

internal class NmeaConsoleSetupItem : SettingPanelItem
{
    private readonly IViewModelLocator _locator;

    private NmeaConsoleViewModel? _viewModel;

    /// <summary>
    /// locator is null-checked and kept separately from viewModelLocator, and every view model
    /// lookup in this class goes through it.
    /// </summary>
    public NmeaConsoleSetupItem(IViewModelLocator locator, IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
        : base(viewFactory, viewModelLocator, loggerFactory)
    {
        _locator = locator ?? throw new ArgumentNullException(nameof(locator));
    }

    public override string DisplayName => Properties.Resources.NmeaConsole;

    public override string Name => Properties.Resources.NmeaConsole;

    public override bool HasChildren => false;

    /// <summary>
    /// Hides the base View only for callers that use this type, writing a debug log before
    /// returning the base value; OnSelected reads View through this property.
    /// </summary>
    public new object View
    {
        get
        {
            Logger.LogDebug("Retrieveing setup NMEA console");

            return base.View;
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (_viewModel != null)
        {
            _viewModel.Dispose();
            _viewModel = null;
        }
    }

    protected override List<ISettingPanelItem>? GetChildren()
    {
        return null;
    }

    protected override object OnCreateView()
    {
        var view = ViewFactory.CreateView<NmeaConsoleView>();
        _viewModel = _locator.GetViewModel<NmeaConsoleViewModel>(MirusViewContext.Setup);
        view.BindViewModel(_viewModel);

        return view;
    }

    public override async ValueTask OnSelected()
    {
        await base.OnSelected();

        if (_viewModel == null
            && View is IView view)
        {
            _viewModel = _locator.GetViewModel<NmeaConsoleViewModel>(MirusViewContext.Setup);
            view.BindViewModel(_viewModel);
        }
    }
}
