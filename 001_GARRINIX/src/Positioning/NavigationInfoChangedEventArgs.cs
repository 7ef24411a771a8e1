namespace GARRINIX.Positioning {
    using System;

    /// <summary>
    /// Contains data for the NavigationInfoChanged event.
    /// </summary>
    public class NavigationInfoChangedEventArgs : EventArgs {
        /// <summary>
        /// Initializes a new instance of the <see cref="NavigationInfoChangedEventArgs" /> class.
        /// </summary>
        /// <param name="navigationInfo">The navigation info.</param>
        public NavigationInfoChangedEventArgs(NavigationInfo navigationInfo) {
            // Handlers receive the same NavigationInfo instance, so changes to its settable
            // members are visible to all of them.
            this.NavigationInfo = navigationInfo;
        }

        /// <summary>
        /// Gets the navigation info.
        /// </summary>
        public NavigationInfo NavigationInfo {
            get;
        }
    }
}
