/*
 * A node in the configuration tree that holds its child groups and the configurations directly
 * inside it, along with a display name and a sort order.
 */
using System.Collections.Generic;

namespace GARRINIX.Devices.Configurations
{
    public class ConfigurationGroup
    {
        protected internal ConfigurationGroup(int key, string displayName, int sortOrder)
        {
            GroupKey = key;
            DisplayName = displayName;
            SortOrder = sortOrder;
            // Both lists are created empty here and never replaced, so callers add and remove
            // through them.
            Children = new List<ConfigurationGroup>();
            Configurations = new List<ReceiverConfiguration>();
        }

        public IList<ConfigurationGroup> Children { get; }

        public IList<ReceiverConfiguration> Configurations { get; }

        public string DisplayName { get; set; }

        public int GroupKey { get; }

        public int SortOrder { get; protected internal set; }

        /// <summary>
        /// Two groups are equal when they have the same runtime type and share GroupKey. Name, sort
        /// order and contents are not compared, which matches GetHashCode returning the key.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return Equals((ConfigurationGroup) obj);
        }

        public override int GetHashCode()
        {
            return GroupKey;
        }

        public override string ToString()
        {
            return $"GroupKey: {GroupKey}, DisplayName: {DisplayName}";
        }

        protected bool Equals(ConfigurationGroup other)
        {
            return GroupKey == other.GroupKey;
        }
    }
}
