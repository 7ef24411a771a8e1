using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Sprayer.Settings;

public sealed partial class SprayerSettingsProvider
{
    /// <summary>
    /// Puts up an import progress message; it stays up until the caller disposes it.
    /// </summary>
    private static void Post(ProgressMessage progress) => progress.Show();

    /// <summary>
    /// Tells the user the import finished, naming what the file held.
    /// </summary>
    private static void PostToast(ExportedSprayerSettings exportedSettings)
    {
        var what = exportedSettings.GnssSettings == null
            ? Properties.Resources.ApplicatorSettings
            : $"{Properties.Resources.ApplicatorSettings} + GNSS";
        ToastNotificationPost.SendSuccess(what, Alta.Properties.Resource.ImportedSettings);
    }
}
