using System;
using System.Collections.Generic;


namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    ///     Defines a configuration parameter for a <see cref="ReceiverConfiguration" />.
    /// </summary>
    public abstract class ConfigurationParameter
    {
        private string _description;
        /// <summary>
        /// Parameters start editable, and only internal or derived code can change that.
        /// </summary>
        private bool _isEditable = true;

        protected ConfigurationParameter(ReceiverConfiguration parent, ConfigurationParameterType type)
        {
            Parent = parent;
            Type = type;
        }

        /// <summary>
        ///     Gets or sets the description.
        /// </summary>
        /// <value>
        ///     The description.
        /// </value>
        public string Description
        {
            // A null result is not cached, so OnGetDescription runs on every read until it returns
            // a value. Assigning null restores the lazy lookup.
            get => _description ?? (_description = OnGetDescription());
            set => _description = value;
        }

        /// <summary>
        ///     Gets or sets the display name.
        /// </summary>
        /// <value>
        ///     The display name.
        /// </value>
        public string DisplayName { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is editable.
        /// </summary>
        /// <remarks>
        ///     Value is backed and raises <see cref="IsEditableChanged"/>.
        /// </remarks>
        /// <value>
        ///     <c>true</c> if this instance is editable; otherwise, <c>false</c>.
        /// </value>
        public bool IsEditable
        {
            get => _isEditable;
            protected internal set
            {
                // The event fires only on an actual change.
                if (_isEditable != value)
                {
                    _isEditable = value;
                    RaiseIsEditableChanged();
                }
            }
        }

        /// <summary>
        ///     Gets the of the configuration parameter.
        /// </summary>
        /// <value>
        ///     The type.
        /// </value>
        public ConfigurationParameterType Type { get; }

        /// <summary>
        ///     Gets the parent configuration.
        /// </summary>
        /// <value>
        ///     The parent.
        /// </value>
        protected ReceiverConfiguration Parent { get; }

        /// <summary>
        ///     Gets a list of additional descriptions.
        /// </summary>
        /// <returns>
        ///     List of tuple pairs consisting of <see cref="Tuple{T1,T2}.Item1" /> = display name; <see cref="Tuple{T1,T2}.Item2" /> = description.
        /// </returns>
        public virtual List<Tuple<string, string>> GetAdditionalDescriptions()
        {
            // Null, not an empty list, means no extra descriptions, so callers must check for it.
            return null;
        }

        public event EventHandler IsEditableChanged;

        protected virtual string OnGetDescription()
        {
            return null;
        }

        /// <summary>
        ///     Raises the is editable changed.
        /// </summary>
        protected virtual void RaiseIsEditableChanged()
        {
            // Copying to a local keeps a concurrent unsubscribe from nulling the delegate between
            // the check and the call.
            var handler = IsEditableChanged;
            handler?.Invoke(this, EventArgs.Empty);
        }
    }
}
