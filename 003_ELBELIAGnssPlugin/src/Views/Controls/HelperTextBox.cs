/*
 * A text box that shows grey hint text while it is empty and unfocused. It writes HelperText into
 * Text, so Text really holds the hint then. Focus, loss of focus, text changes and initialization
 * all run the same update that swaps the hint in or out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ELBELIA.Gnss.Plugin.Views.Controls
{
    internal class HelperTextbox : TextBox
    {
        #region Instance Fields

        /// <summary>
        /// Set while UpdateTextbox changes Text, because that change raises OnTextChanged, which
        /// would re-enter the update.
        /// </summary>
        private bool _preventRecurse;

        #endregion

        #region Instance Properties

        /// <summary>
        /// Has no change callback, so a new value takes effect only at the next focus change, text
        /// change or initialization.
        /// </summary>
        public string HelperText
        {
            get => (string) GetValue(HelperTextProperty);
            set => SetValue(HelperTextProperty, value);
        }

        #endregion

        #region Instance Methods

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            UpdateTextbox();
        }

        protected override void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);
            UpdateTextbox();
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            UpdateTextbox();
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            UpdateTextbox();
        }

        private void UpdateTextbox()
        {
            if (_preventRecurse)
            {
                return;
            }

            _preventRecurse = true;

            // Empty or whitespace while unfocused: replace it with the hint in grey; a null
            // HelperText leaves the box empty.
            if (string.IsNullOrWhiteSpace(Text) && !IsFocused)
            {
                Text = HelperText;
                Foreground = Brushes.DarkGray;
            }
            else if (IsFocused)
            {
                // Text equal to the hint is treated as the hint, even if the user typed it, so it
                // is cleared on focus.
                if (Text == HelperText)
                {
                    Text = string.Empty;
                }

                Foreground = Brushes.Black;
            }
            else if (!IsFocused && Text == HelperText)
            {
                Foreground = Brushes.DarkGray;
            }

            _preventRecurse = false;
        }

        #endregion

        #region Static Fields

        public static readonly DependencyProperty HelperTextProperty =
            DependencyProperty.Register("HelperText", typeof(string), typeof(HelperTextbox),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        #endregion
    }
}
