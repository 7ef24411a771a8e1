using System;
using System.Collections.Generic;


namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    ///     Represents an object pick list.  The display values of the object can be customized based on the values passed in to back
    ///     the pick list.
    /// </summary>
    /// <seealso cref="GARRINIX.Devices.Configurations.ConfigurationParameter" />
    public class PickListConfigurationParameter : ConfigurationParameter
    {
        public PickListConfigurationParameter(ReceiverConfiguration parent, PickListItem selectedItem, IList<PickListItem> selectableItems) 
            : base(parent, ConfigurationParameterType.PickList)
        {
            // The selection is not checked against the list. A null list becomes empty.
            SelectedItem = selectedItem;
            AvailableItems = selectableItems ?? new List<PickListItem>();
        }

        /// <summary>
        /// AvailableItems stays null unless a subclass overrides it.
        /// </summary>
        protected PickListConfigurationParameter(ReceiverConfiguration parent)
            : base(parent, ConfigurationParameterType.PickList)
        {
        }

        /// <summary>
        ///     Gets the available items for selection from within the pick list.
        /// </summary>
        /// <value>
        ///     The available items.
        /// </value>
        public virtual IList<PickListItem> AvailableItems { get; }

        /// <summary>
        ///     Gets the selected pick list item.
        /// </summary>
        /// <value>
        ///     The selected item.
        /// </value>
        public PickListItem SelectedItem { get; set; }

        public event EventHandler AvailableItemsChanged;

        /// <summary>
        ///     Raises the selectable items changed event.
        /// </summary>
        protected internal virtual void RaiseAvailableItemsChanged()
        {
            // Nothing here raises this automatically, so whoever changes the items must call it.
            var handler = AvailableItemsChanged;
            handler?.Invoke(this, EventArgs.Empty);
        }
    }
}
