/*
 * Models a button-style configuration parameter that holds one or more labeled actions, each
 * taking the receiver it should act on. It can also carry an optional confirmation caption and
 * text, and a fixed toggle flag. Label raises LabelChanged only when the new value differs from
 * the current one. The static New helper builds the ButtonAction values that the constructors
 * accept.
 */
using System;
using System.Collections.Generic;

namespace GARRINIX.Devices.Configurations
{
    public class ButtonConfigurationParameter : ConfigurationParameter
    {
        private readonly List<ButtonAction> _actions = new List<ButtonAction>();
        private string _label;

        /// <summary>
        /// The single action always becomes the first entry in Actions, followed by the params
        /// actions in the order given. IsToggle stays false with this constructor.
        /// </summary>
        public ButtonConfigurationParameter(ReceiverConfiguration parent, string label, ButtonAction action, params ButtonAction[] actions)
            : base(parent, ConfigurationParameterType.Button)
        {
            Label = label;
            this._actions.Add(action);
            this._actions.AddRange(actions);
        }

        /// <summary>
        /// This constructor stores exactly one action. It is the only way to set IsToggle, because
        /// that property has no setter.
        /// </summary>
        public ButtonConfigurationParameter(ReceiverConfiguration parent, string label, ButtonAction action, bool isToggle)
            : base(parent, ConfigurationParameterType.Button)
        {
            Label = label;
            this._actions.Add(action);
            this.IsToggle = isToggle;
        }

        public IList<ButtonAction> Actions
        {
            get { return _actions; }
        }

        public string ConfirmMessageCaption { get; set; }
        public string ConfirmMessageText { get; set; }

        public bool IsChecked { get; set; }

        public bool IsToggle { get; }

        public string Label
        {
            get { return _label; }
            set
            {
                // Strings are compared by value, so assigning an equal label raises no event.
                // During construction no handler can be subscribed yet, so the initial assignment
                // notifies nobody.
                if (_label != value)
                {
                    _label = value;
                    RaiseLabelChanged();
                }
            }
        }

        public event EventHandler LabelChanged;

        public static ButtonAction New(Action<IGnssReceiver> action, string label)
        {
            return new ButtonAction()
            {
                Action = action,
                Label = label,
            };
        }

        protected virtual void RaiseLabelChanged()
        {
            // The delegate is copied to a local first, so a handler that unsubscribes between the
            // null check and the call cannot cause a null invocation.
            var handler = LabelChanged;
            handler?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Because ButtonAction is a struct, Actions stores copies, and a changed copy does not
        /// update the stored entry.
        /// </summary>
        public struct ButtonAction
        {
            public Action<IGnssReceiver> Action { get; set; }
            public string Label { get; set; }
        }
    }
}
