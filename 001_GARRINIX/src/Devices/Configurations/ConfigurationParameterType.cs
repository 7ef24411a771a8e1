/*
 * Kinds of entry a configuration parameter uses: text, pick list, check box, numbers or button.
 */
namespace GARRINIX.Devices.Configurations
{
    public enum ConfigurationParameterType
    {
        StringEntry,
        PickList,
        CheckBox,
        NumericEntry,
        DecimalEntry,
        Button
    }
}
