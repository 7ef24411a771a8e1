using GARRINIX.Properties;
using System;
using System.Collections.Generic;


namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    ///     Custom exception which will typically not trigger error handling; however, the consumer should respect a
    ///     non-null <see cref="Caption" /> when exception is caught.  Some exceptions may implement an option for a user to
    ///     continue using the exception details or surface the details differently based on the lack of a caption title.
    /// </summary>
    public class ConfigurationWarningException : Exception
    {
        /// <summary>
        /// Each entry pairs a callback with the label shown for it.
        /// </summary>
        private readonly List<Tuple<Action, string>> _actions;

        public ConfigurationWarningException(string message, string caption, params Tuple<Action, string>[] actions)
            : base(message)
        {
            Caption = caption;
            _actions = new List<Tuple<Action, string>>(actions);

            // Guarantees at least one action, so a consumer always has something to offer the
            // user.
            if (_actions.Count == 0)
            {
                AddDefaultAction();
            }
        }

        public ConfigurationWarningException(string message, Exception innerException, params Tuple<Action, string>[] actions)
            : base(message, innerException)
        {
            // innerException must not be null. Its type name becomes the caption, so this
            // constructor never leaves Caption null.
            Caption = innerException.GetType().Name;
            _actions = new List<Tuple<Action, string>>(actions);

            if (_actions.Count == 0)
            {
                AddDefaultAction();
            }
        }

        /// <summary>
        ///     Gets a list of actions that a user may take based on the warning issued.
        /// </summary>
        /// <value>
        ///     The actions.
        /// </value>
        public IList<Tuple<Action, string>> Actions => _actions;

        /// <summary>
        ///     A caption to provide context to the warning message being displayed.
        /// </summary>
        /// <value>
        ///     The caption.
        /// </value>
        public string Caption { get; set; }

        /// <summary>
        ///     Adds the default action of 'OK'
        /// </summary>
        private void AddDefaultAction()
        {
            // A no-op, so choosing OK simply dismisses the warning.
            Action defaultAction = ()=> { };
            _actions.Add(new Tuple<Action, string>(defaultAction, Resources.Ok));
        }
    }
}
