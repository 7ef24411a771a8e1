/*
 * Base class for a receiver setting identified by an integer key, carrying the commands that apply
 * it and the parameters shown for it. Subclasses implement Refresh to read state from a receiver,
 * while Save sends the stored commands in list order. Equality and hashing use Key, which is what
 * the container's dictionary relies on.
 */
using GARRINIX.Devices.Commands;
using System;
using System.Collections.Generic;


namespace GARRINIX.Devices.Configurations
{
    public abstract class ReceiverConfiguration
    {
        private bool _isEnabled;

        protected ReceiverConfiguration(int key)
            : this(key, (ReceiverCommand[])null)
        {
        }

        protected ReceiverConfiguration(int key, params ReceiverCommand[] commands)
            : this(key, null, commands)
        {
        }

        protected ReceiverConfiguration(int key, IList<ConfigurationParameter> parameters, params ReceiverCommand[] commands)
        {
            Key = key;

            // Commands is always a new list, empty when null is passed, so later changes to the
            // caller's array do not affect it.
            Commands = new List<ReceiverCommand>(commands ?? Array.Empty<ReceiverCommand>());
            // _isEnabled starts false, so this calls RaiseIsEnabledChanged during construction. An
            // override of it runs before the derived constructor body.
            IsEnabled = true;
            Parameters = parameters ?? new List<ConfigurationParameter>();
        }

        public IList<ReceiverCommand> Commands { get; }

        public string Description { get; set; }

        public string DisplayName { get; set; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                var oldValue = _isEnabled;
                _isEnabled = value;
                // Raises the event only on an actual change; setting the same value again fires
                // nothing.
                if (oldValue != _isEnabled)
                {
                    RaiseIsEnabledChanged();
                }
            }
        }

        public int Key { get; }

        public IList<ConfigurationParameter> Parameters { get; }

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

            // Requires the same runtime type, so two different subclasses with equal keys are not
            // equal even though their hash codes match.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return Equals((ReceiverConfiguration) obj);
        }

        public override int GetHashCode()
        {
            return Key;
        }

        /// <summary>
        /// Occurs when the <see cref="IsEnabled"/> property has changed.
        /// </summary>
        public event EventHandler IsEnabledChanged;

        public abstract void Refresh(IGnssReceiver receiver);

        public virtual void Save(IGnssReceiver receiver)
        {
            if (Commands == null)
            {
                return;
            }

            foreach (var command in Commands)
            {
                receiver.SendCommand(command, true);
            }
        }

        public override string ToString()
        {
            return $"Key: {Key}, Type: {GetType().Name}";
        }

        protected bool Equals(ReceiverConfiguration other)
        {
            return Key == other.Key;
        }

        /// <summary>
        /// Raises the IsEnabledChanged event.
        /// </summary>
        protected virtual void RaiseIsEnabledChanged()
        {
            var handler = IsEnabledChanged;
            handler?.Invoke(this, EventArgs.Empty);
        }
    }
}
