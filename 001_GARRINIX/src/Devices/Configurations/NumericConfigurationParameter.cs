/*
 * Integer setting whose Value is clamped into MinValue..MaxValue, which default to 0 and
 * int.MaxValue.
 */
using SELVEREN.Common.Units;


namespace GARRINIX.Devices.Configurations
{
    public class NumericConfigurationParameter : ConfigurationParameter
    {
        private int _value;

        public NumericConfigurationParameter(ReceiverConfiguration parent, int value = 0, string displayName = null, string description = null)
            : base(parent, ConfigurationParameterType.NumericEntry)
        {
            DisplayName = displayName;
            Description = description;
            MaxValue = int.MaxValue;
            // Assigned to the field directly, so the initial value is not clamped.
            _value = value;
        }

        public Unit ImperialUnits { get; set; }

        public int MaxValue { get; set; }

        public Unit MetricUnits { get; set; }

        public int MinValue { get; set; }

        public int Value
        {
            get => _value;
            set
            {
                // Max is checked before min: with Min 0 and Max 10, setting 15 gives 10 and
                // setting -3 gives 0. If Min exceeds Max, Min wins.
                if (value > MaxValue)
                {
                    value = MaxValue;
                }

                if (value < MinValue)
                {
                    value = MinValue;
                }

                _value = value;
            }
        }
    }
}
