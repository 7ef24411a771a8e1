/*
 * A button that opens the AB line wizard. When clicked, it activates the map project it was built
 * for and then shows a FieldABLineWizardMessage. When that message is hidden, the same map is
 * deactivated again. OnClick returns the whole sequence as a task, so the click's task covers
 * activation and the Show call, while the map deactivation runs later from the hidden callback.
 */
using System;
using System.Threading.Tasks;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Gnss.Plugin.Properties;
using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin;

public class ABLineWizardButton : IconButtonViewModel
{
    #region Fields

    private readonly IFieldObserver                    _fieldObserver;
    private readonly MapProjectIdentifier              _mapProjectIdentifier;
    private readonly IMapProjectManager                _mapProjectManager;

    #endregion Fields

    #region Constructors

    public ABLineWizardButton(IMapProjectManager       mapProjectManager
                            , MapProjectIdentifier     mapProjectIdentifier
                            , IFieldObserver           fieldObserver
                            , ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _mapProjectManager    = mapProjectManager    ?? throw new ArgumentNullException(nameof(mapProjectManager));
        _mapProjectIdentifier = mapProjectIdentifier ?? throw new ArgumentNullException(nameof(mapProjectIdentifier));
        _fieldObserver        = fieldObserver        ?? throw new ArgumentNullException(nameof(fieldObserver));

        DisplayName = Resources.AB_Line;
        Icon        = ButtonIcons.GpsGuidance;
    }

    #endregion Constructors

    #region Methods

    private async Task ShowABLineWizard()
    {
        // Activation is awaited before the message is created, so the wizard only appears once the
        // map is active.
        await _mapProjectManager.ActivateMap(_mapProjectIdentifier, SubMapIdentifier.None);

        var message = new FieldABLineWizardMessage();
        // The callback is registered before Show, so it is in place however the message gets
        // hidden.
        message.AfterHidden(async _ =>
                            {
                                await WhenMapSetupHides();
                            });
        await message.Show();
    }

    private async Task WhenMapSetupHides()
    {
        // Lock and Unlock bracket DeactivateMap, so the field observer stays locked only while the
        // map is being deactivated.
        _fieldObserver.Lock();
        await _mapProjectManager.DeactivateMap();
        _fieldObserver.Unlock();
    }

    protected override Task OnClick()
    {
        return ShowABLineWizard();
    }

    #endregion Methods
}
