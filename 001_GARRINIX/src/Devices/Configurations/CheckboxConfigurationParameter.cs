/*
 * Defines checkbox-type configuration parameters with a checked flag and texts for the checked and
 * unchecked states, which default to "ON" and "OFF". The generic subclass also fixes an ID of any
 * type at construction, so callers can tell several checkboxes of one configuration apart.
 */
namespace GARRINIX.Devices.Configurations
{
    public class CheckboxConfigurationParameter : ConfigurationParameter
    {
        public CheckboxConfigurationParameter(ReceiverConfiguration parent, string displayName = null,
            bool isChecked = false, string checkedName = "ON", string uncheckedName = "OFF")
            : base(parent, ConfigurationParameterType.CheckBox)
        {
            DisplayName = displayName;
            IsChecked = isChecked;
            CheckedText = checkedName;
            UncheckedText = uncheckedName;
        }

        public string CheckedText { get; set; }
        public bool IsChecked { get; set; }
        public string UncheckedText { get; set; }
    }

    /// <summary>
    /// ID has no setter, so it keeps the value given to the constructor. All other arguments pass
    /// unchanged to the non-generic base.
    /// </summary>
    public class CheckboxConfigurationParameter<T> : CheckboxConfigurationParameter
    {
        public CheckboxConfigurationParameter(ReceiverConfiguration parent, T id, string displayName = null,
            bool isChecked = false, string checkedName = "ON", string uncheckedName = "OFF")
            : base(parent, displayName, isChecked, checkedName, uncheckedName)
        {
            ID = id;
        }

        public T ID { get; }
    }
}
