// Stands in for the host's navigator manager (ELBELIA.Alta.Navigation.INavigatorManager): whether a navigator is
// driving the plots now (harvest running) and the event raised when that changes.
namespace ELBELIA.Alta.Navigation
{
    public interface INavigatorManager
    {
        bool IsNavigatorActive { get; }

        event EventHandler? NavigatorChanged;
    }

    public class NavigatorManager : INavigatorManager
    {
        private INavigator? _activeNavigator;

        /// <summary>The navigator driving the plots, or null when none is.</summary>
        public INavigator? ActiveNavigator
        {
            get => _activeNavigator;
            set
            {
                if (ReferenceEquals(_activeNavigator, value))
                {
                    return;
                }

                _activeNavigator = value;
                NavigatorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsNavigatorActive => _activeNavigator != null;

        public event EventHandler? NavigatorChanged;
    }
}
