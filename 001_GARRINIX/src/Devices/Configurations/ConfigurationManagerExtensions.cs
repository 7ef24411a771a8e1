using System;


namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    ///     <see cref="IConfigurationManager"/> extensions which add <see cref="ConfigurationContainer"/> methods to the <see cref="IConfigurationManager"/> interface.
    /// </summary>
    public static class ConfigurationManagerExtensions
    {
        /// <summary>
        ///     Checks to see if the configuration group has been register for the specified group key.
        /// </summary>
        /// <param name="manager">The configuration manager.</param>
        /// <param name="groupKey"></param>
        /// <returns><c>true</c> if the configuration group has been registered; otherwise, <c>false</c>.</returns>
        public static bool HasConfigurationGroup(this IConfigurationManager manager, int groupKey)
        {
            // Every call goes through the manager's Container, so all managers share its
            // registration rules.
            return manager.Container.HasConfigurationGroup(groupKey);
        }

        /// <summary>
        ///     Registers the specified <see cref="ReceiverConfiguration" />
        /// </summary>
        /// <param name="manager">The configuration manager.</param>
        /// <param name="configuration">The configuration.</param>
        /// <param name="groupKey">The group key.</param>
        /// <exception cref="ArgumentNullException"><paramref name="configuration" /> was <c>null</c>. </exception>
        /// <exception cref="InvalidOperationException"><paramref name="groupKey" /> does not have a configuration group registered already.</exception>
        public static void Register(this IConfigurationManager manager, ReceiverConfiguration configuration, int groupKey)
        {
            // The group must be registered first. A configuration with the same key and type
            // replaces the earlier one.
            manager.Container.Register(configuration, groupKey);
        }

        /// <summary>
        ///     Registers a configuration group.
        /// </summary>
        /// <param name="manager">The configuration manager.</param>
        /// <param name="groupKey">The group key.</param>
        /// <param name="displayName">Display Name of the configuration group.</param>
        /// <param name="parentKey">The parent group key.  Pass -1 to indicate this is a top level group. </param>
        /// <param name="sortOrder">The sort order.  Lower numbers will be higher up in the sorted list.  Default value is 0.</param>
        public static void RegisterGroup(this IConfigurationManager manager, int groupKey, string displayName, int parentKey = ConfigurationContainer.RootGroup, int sortOrder =0)
        {
            // parentKey must already be registered unless it is RootGroup. For an existing
            // groupKey only the name and sort order change, and parentKey is ignored.
            manager.Container.RegisterConfigurationGroup(groupKey, displayName, parentKey, sortOrder);
        }
    }
}
