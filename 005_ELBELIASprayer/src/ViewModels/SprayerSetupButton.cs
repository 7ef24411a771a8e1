/*
 * A toolbar button that, when clicked, activates its map project with no sub-map, shows a sprayer
 * setup message, and deactivates the map once that message is hidden.
 */
using Microsoft.Extensions.Logging;

using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.System;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using DorneBex.Wpf.ViewModels;

namespace ELBELIA.Sprayer.ViewModels;

public class SprayerSetupButton : IconButtonViewModel
{
    private readonly MapProjectIdentifier _mapProjectIdentifier;
    private readonly IMapProjectManager _mapProjectManager;
    /// <summary>
    /// Single-slot semaphore, so a second click waits until the running OnClick body leaves its
    /// using scope, and activations never overlap.
    /// </summary>
    private readonly SemaphoreSlim _doubleClickLock = new SemaphoreSlim(1, 1);

    public SprayerSetupButton(MapProjectIdentifier mapProjectIdentifier, IMapProjectManager mapProjectManager, ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        _mapProjectIdentifier = mapProjectIdentifier ?? throw new ArgumentNullException(nameof(mapProjectIdentifier));
        _mapProjectManager = mapProjectManager ?? throw new ArgumentNullException(nameof(mapProjectManager));

        Icon = ButtonIcons.Tablet;
        DisplayName = Properties.Resources.Applicator_Setup;
    }

    protected override async Task OnClick()
    {
        using (await _doubleClickLock.WaitAsyncAsDisposable())
        {
            Logger.LogDebug("Sprayer setup button clicked");

            await _mapProjectManager.ActivateMap(_mapProjectIdentifier, SubMapIdentifier.None);

            var message = new SprayerSetupMessage();
            // The callback is registered before Show, so the activation made above is undone when
            // the message is hidden.
            message.AfterHidden(async (SprayerSetupMessage m) =>
            {
                await _mapProjectManager.DeactivateMap();
            });
            await message.Show();
        }
    }
}
