/*
 * Keeps a registry of receiver configurations arranged in a tree of groups rooted at key -1. Two
 * maps share the state: one from each configuration to the group holding it, used for duplicate
 * checks and removal, and one from group key to group, used to find targets and parents. Groups
 * must be registered before configurations go into them, and parent groups before their children.
 */
using GARRINIX.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using SELVEREN.Common.Logging;


namespace GARRINIX.Devices.Configurations
{
    public class ConfigurationContainer : IConfigurationManager
    {
        /// <summary>
        /// Key of the root group. The property initializer creates that group and the constructor
        /// maps it, and RegisterConfigurationGroup treats a parent key equal to this as a request
        /// for a top-level group.
        /// </summary>
        public const int RootGroup = -1;

        private readonly ILogger _logger;
        /// <summary>
        /// Keyed by configuration, so lookups follow ReceiverConfiguration equality: same runtime
        /// type and same Key.
        /// </summary>
        private readonly Dictionary<ReceiverConfiguration, ConfigurationGroup> _configurations = new Dictionary<ReceiverConfiguration, ConfigurationGroup>();
        private readonly Dictionary<int, ConfigurationGroup> _groups = new Dictionary<int, ConfigurationGroup>();

        public ConfigurationGroup Configurations { get; } = new ConfigurationGroup(RootGroup, Resources.Configurations, 0);

        public ConfigurationContainer(ILogger logger)
        {
            _logger = logger;
            _groups.Add(RootGroup, Configurations);
        }

        public int TotalConfigurations => _configurations.Count;

        /// <summary>
        /// Returns itself so extension methods written against IConfigurationManager can reach the
        /// container's own methods.
        /// </summary>
        public ConfigurationContainer Container => this;

        public ReceiverConfiguration GetConfiguration(int key)
        {
            // Linear scan that matches on Key only, ignoring type, and returns null when no
            // registered configuration has that key.
            return _configurations.Keys
                                  .FirstOrDefault(config => config.Key == key);
        }

        public bool HasConfiguration(int configurationKey)
        {
            return _configurations.Keys.Any(item => item.Key == configurationKey);
        }

        public bool HasConfigurationGroup(int groupKey)
        {
            return _groups.ContainsKey(groupKey);
        }

        public void Register(ReceiverConfiguration configuration, int groupKey)
        {
            if (!_groups.ContainsKey(groupKey))
            {
                throw new InvalidOperationException($"Configuration {configuration} cannot be registered because group {groupKey} was not registered previously");
                
            }

            // A configuration equal to one already held is replaced. The old one is removed from
            // its current group first, so registering key 5 into group 2 while key 5 sits in group
            // 1 leaves it only in group 2.
            if (_configurations.ContainsKey(configuration))
            {
                var existingConfig = _configurations.Keys.FirstOrDefault(config => config.Key == configuration.Key);

                _logger.WarnFormatted("Configuration {0} already existed in the container previously.  Removing previous {1} and re-adding {0}.", configuration, existingConfig);
                RemoveConfiguration(configuration, _configurations[configuration].GroupKey);
            }
            
            var group = _groups[groupKey];

            _configurations.Add(configuration, group);
            group.Configurations.Add(configuration);
        }

        public void RegisterConfigurationGroup(int groupKey, string displayName, int parentKey = RootGroup, int sortOrder = 0)
        {
            // Re-registering an existing key updates only its name and sort order. parentKey is
            // not used here, so the group stays under its first parent.
            if (_groups.ContainsKey(groupKey))
            {
                _logger.DebugFormatted("Configuration group {0} existed previously. Updating with name {1}", groupKey,displayName);
                var previousGroup = _groups[groupKey];
                previousGroup.DisplayName = displayName;
                previousGroup.SortOrder = sortOrder;
                return;
            }
            var group = new ConfigurationGroup(groupKey, displayName, sortOrder);
            _groups.Add(groupKey, group);

            if (parentKey == RootGroup)
            {
                Configurations.Children.Add(group);
                return;
            }

            // A non-root parent must already be registered, or the dictionary indexer throws
            // KeyNotFoundException.
            var parent = _groups[parentKey];

            parent.Children.Add(group);
        }

        public bool RemoveConfiguration(ReceiverConfiguration configuration, int groupKey)
        {
            if (_groups.ContainsKey(groupKey))
            {
                var group = _groups[groupKey];
                if (!group.Configurations.Remove(configuration))
                {
                    _logger.WarnFormatted("Configuration {0} did not exist in the group {1}", configuration, group);
                }
            }
            else
            {
                _logger.WarnFormatted("Configuration group {0} did not exist to remove configuration {1} from", groupKey, configuration);
            }
            
            // The result depends only on the map entry: a missing group or a missing group
            // membership is logged but does not make this return false.
            if (!_configurations.Remove(configuration))
            {
                _logger.WarnFormatted("Configuration {0} was not registered previously and cannot be removed", configuration);
                return false;    
            }

            return true;
        }

        public void Save(ISettingStore settingStore)
        {
            // Only configurations implementing IPersistableConfiguration write to the store; all
            // others are skipped.
            foreach (var config in _configurations.Keys)
            {
                if (config is IPersistableConfiguration persistable)
                {
                    persistable.OnPersistData(settingStore);
                }
            }
        }
    }
}
