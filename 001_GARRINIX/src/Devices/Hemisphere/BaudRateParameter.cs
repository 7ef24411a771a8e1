using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    /// Pick list of serial speeds, each shown as its number, such as 9600.
    /// </summary>
    internal class BaudRateParameter : EnumPickListConfigurationParameter<BaudRate>
    {
        public BaudRateParameter(ReceiverConfiguration parent)
            : base(parent)
        {
        }

        /// <summary>
        ///     When overridden, describes the <see cref="BaudRate" />
        /// </summary>
        protected override string GetDisplayValue(BaudRate type)
        {
            return ((int) type).ToString();
        }

        /// <summary>
        ///     Implemented by derived classes to filter the <paramref name="value" />
        /// </summary>
        protected override bool IsEligible(PickListItem value, BaudRate enumValue)
        {
            // Hides the zero value and 4800; all other values are filtered by the base class.
            if ((int) enumValue == 0)
            {
                return false;
            }

            if (enumValue == BaudRate.B4800)
            {
                return false;
            }

            return base.IsEligible(value, enumValue);
        }
    }
}
