/*
 * A button that clears the recorded GNSS coverage of one map project. A click only posts a
 * confirmation warning and returns a completed task right away. The deletion runs later, and only
 * if the user chooses the Delete action. It then opens the project's storage, deletes the driven
 * tracks and shows a success toast naming the project.
 */
using System.Threading.Tasks;
using ELBELIA.Alta;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Gnss.Plugin.Properties;
using DorneBex.Mvvm.Notification;
using DorneBex.Wpf;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin;

public class ClearCoverageButton : IconButtonViewModel
{
    #region Fields

    private readonly IMapProjectManager   _mapProjectManager;
    private readonly MapProjectIdentifier _mapProjectIdentifier;

    #endregion Fields

    #region Constructors

    public ClearCoverageButton(IMapProjectManager   mapProjectManager
                             , MapProjectIdentifier mapProjectIdentifier
                             , ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _mapProjectManager    = mapProjectManager ?? throw new System.ArgumentNullException(nameof(mapProjectManager));
        _mapProjectIdentifier = mapProjectIdentifier ?? throw new System.ArgumentNullException(nameof(mapProjectIdentifier));

        DisplayName = Resources.ClearGNSSCoverage;
        Icon        = ButtonIcons.Close;
    }

    #endregion Constructors

    #region Methods

    /// <summary>
    /// The using declaration disposes the storage when the method ends, after the toast has been
    /// posted.
    /// </summary>
    private async Task ClearCoverage()
    {
        using IMapStorageAccess storage = await _mapProjectManager.OpenMapProject(_mapProjectIdentifier, SubMapIdentifier.None);
        await DrivenTrack.DeleteDrivenTracks(storage);
        // The toast is reached only if DeleteDrivenTracks completes without throwing.
        ToastNotificationPost.SendSuccess(string.Format(Resources.ClearGNSSCoverageSuccessMessage__0__, _mapProjectIdentifier.Name)
                                        , Resources.ClearGNSSCoverageSuccessCaption);
    }

    private void ShowClearCoverageConfirmation()
    {
        // Cancel is a no-op action, so declining leaves the tracks untouched.
        UserNotificationPost.SendWarning(Resources.ClearGNSSCoverageConfirmMessage, Resources.AreYouSure
                                       , [NotificationAction.ForAction(ClearCoverage, Resources.Delete), NotificationAction.NoOp(Resources.Cancel)]);
    }

    protected override Task OnClick()
    {
        ShowClearCoverageConfirmation();
        return Task.CompletedTask;
    }

    #endregion Methods
}
