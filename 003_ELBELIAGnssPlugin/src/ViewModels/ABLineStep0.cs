/*
 * Opens the AB line wizard by offering two paths, each a relay command that loads the next step
 * into the shared wizard parent. Importing goes to the map list step with the same injected
 * services. Starting fresh goes to the capture step with the map access currently held by the map
 * project manager. The step keeps no state of its own beyond these services.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta;
using ELBELIA.Alta.Storage;
using ELBELIA.Gnss.Plugin.Views;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
  public partial class ABLineStep0 : ABLineWizardStep
  {
    #region Instance Fields

    private readonly IApplicationSettingsManager _applicationSettingsManager;
    private readonly IMapProjectManager _mapProjectManager;
    private readonly ISettings _appSettings;
    private readonly IViewFactory _viewFactory;
    private readonly IViewModelLocator _viewModelLocator;
    private readonly IAsyncDispatcher _dispatcher;
    private readonly ILoggerFactory _loggerFactory;

    #endregion

    #region Constructors

    public ABLineStep0(FieldABLineWizardViewModel parent, IMapProjectManager  mapProjectManager, ISettings appSettings, IApplicationSettingsManager applicationSettingsManager, IViewFactory viewFactory,
      IViewModelLocator viewModelLocator, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory) : base(parent, loggerFactory)
    {
      _applicationSettingsManager = applicationSettingsManager ?? throw new System.ArgumentNullException(nameof(applicationSettingsManager));
      _mapProjectManager = mapProjectManager ?? throw new System.ArgumentNullException(nameof(mapProjectManager));
      _appSettings = appSettings ?? throw new System.ArgumentNullException(nameof(appSettings));
      _viewFactory = viewFactory;
      _viewModelLocator = viewModelLocator ?? throw new System.ArgumentNullException(nameof(viewModelLocator));
      _dispatcher = dispatcher ?? throw new System.ArgumentNullException(nameof(dispatcher));
      _loggerFactory = loggerFactory ?? throw new System.ArgumentNullException(nameof(loggerFactory));
    }

    #endregion

    #region Instance Methods

    protected override Task<IView> CreateView()
    {
      return Task.FromResult<IView>(_viewFactory.CreateView<ABLineStep0View>());
    }

    /// <summary>
    /// The toolkit generates ExistingABLineCommand from this method for the view to bind to.
    /// </summary>
    [RelayCommand]
    private Task ExistingABLine()
    {
      return Parent.LoadStep(new ABLineImportStep1(Parent, _mapProjectManager, _appSettings, _applicationSettingsManager, _viewFactory, _viewModelLocator, _dispatcher, _loggerFactory));
    }

    /// <summary>
    /// Generates NewABLineCommand; unlike the import path, the current map's access is passed
    /// straight through instead of being reopened.
    /// </summary>
    [RelayCommand]
    private Task NewABLine()
    {
      return Parent.LoadStep(new ABLineStep1(Parent, _applicationSettingsManager, _mapProjectManager.MapAccess, _viewFactory,
        _viewModelLocator, _loggerFactory));
    }

    #endregion
  }
}
