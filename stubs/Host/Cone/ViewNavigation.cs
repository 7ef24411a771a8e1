// Stand-in for the host's screen navigation calls a device controller makes (ELBELIA.Alta over DorneBex.Mvvm's
// IViewNavigation): back to the main menu (every shown screen hidden, the last shown first).
using DorneBex.Mvvm;

namespace ELBELIA.Alta.Navigation
{
    public static class ViewNavigationExtensions
    {
        /// <summary>Hides the screens shown over the main menu, the last shown first.</summary>
        public static async Task NavigateHome(this IViewNavigation navigation)
        {
            if (navigation is HeadlessViewNavigation headless)
            {
                foreach (var screen in headless.ShownScreens.Reverse())
                {
                    await headless.HideScreen(screen).ConfigureAwait(false);
                }
            }
        }
    }
}
