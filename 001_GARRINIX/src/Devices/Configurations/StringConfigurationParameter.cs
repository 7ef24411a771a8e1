using SELVEREN.Common.Core.Units;
using SELVEREN.Common.Units;
using System;
using System.Collections.Generic;


namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    /// Text entry checked, in order of precedence, by a unit-aware validator, a plain validator, or
    /// a list of allowed values.
    /// </summary>
    public class StringConfigurationParameter : ConfigurationParameter
    {
        private readonly Func<string, UnitSystem, bool> _unitValidator;
        private readonly Func<string, bool> _validator;

        /// <summary>
        ///     Initializes a new instance of the <see cref="StringConfigurationParameter" /> class.
        /// </summary>
        /// <param name="parent">The parent.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="validator">The validator.</param>
        public StringConfigurationParameter(ReceiverConfiguration parent, string displayName, Func<string, bool> validator = null)
            : this(parent, displayName, null, validator)
        {
        }

        /// <inheritdoc />
        public StringConfigurationParameter(ReceiverConfiguration parent, string displayName, Func<string, UnitSystem, bool> validator, Unit imperialUnit, Unit metricUnit, string stringFormat = null)
            : this(parent, displayName, (IList<string>) null)
        {
            // Chaining with a null list means UpdateSelectableItems throws for unit-based
            // parameters, and the plain validator stays null.
            _unitValidator = validator;

            ImperialUnit = imperialUnit;
            MetricUnit = metricUnit;
            StringFormat = stringFormat;
        }

        /// <inheritdoc />
        public StringConfigurationParameter(ReceiverConfiguration parent, string displayName, IList<string> selectableItems, Func<string, bool> validator = null)
            : base(parent, ConfigurationParameterType.StringEntry)
        {
            // A null list accepts any non-null value and cannot be updated later.
            SelectableItems = selectableItems;
            _validator = validator;
            DisplayName = displayName;
        }

        public Unit ImperialUnit { get; }

        public Unit MetricUnit { get; }

        /// <summary>
        /// Gets the selectable items.
        /// </summary>
        /// <value>
        /// The selectable items.
        /// </value>
        public IList<string> SelectableItems { get; private set; }

        /// <summary>
        /// Gets or sets the string format.
        /// </summary>
        /// <value>
        /// The string format.
        /// </value>
        public string StringFormat { get; set; }

        /// <summary>
        /// Gets or sets the units.
        /// </summary>
        /// <value>
        /// The units.
        /// </value>
        public UnitSystem? Units { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public string Value { get; set; }

        /// <summary>
        /// Occurs when [selectable items changed].
        /// </summary>
        public event EventHandler SelectableItemsChanged;

        /// <summary>
        ///     Sets the current string value based on unit. If <see cref="StringFormat" /> is specified, the value will be
        ///     formatted based on that format.
        /// </summary>
        /// <param name="unitValue">The value.</param>
        public void SetValue(UnitValue unitValue)
        {
            Unit unit;
            // Units is set by Validate. Calling SetValue before any Validate leaves it null and
            // throws ArgumentOutOfRangeException.
            switch (Units)
            {
                case UnitSystem.Imperial:
                    unit = ImperialUnit;
                    break;
                case UnitSystem.Metric:
                    unit = MetricUnit;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            var value = unitValue.ConvertTo(unit);

            if (StringFormat != null)
            {
                // StringFormat wins over the raw value, using the current culture. For example,
                // "0.0" turns 12.34 into "12.3".
                Value = value.ToDouble().ToString(StringFormat);
            }
            else if (value.Value != null)
            {
                // With no format and no converted value, Value keeps its previous text.
                Value = value.Value.ToString();
            }
        }

        /// <summary>
        /// Updates the selectable items.
        /// </summary>
        /// <param name="selectableItems">The selectable items.</param>
        /// <exception cref="InvalidOperationException">Selectable items must have existed previously in order to be updated</exception>
        public void UpdateSelectableItems(IList<string> selectableItems)
        {
            if (SelectableItems == null)
            {
                // Only lists given at construction can be replaced. The event fires after
                // assignment.
                throw new InvalidOperationException("Selectable items must have existed previously in order to be updated");
            }

            SelectableItems = selectableItems;
            RaiseSelectableItemsChanged();
        }

        /// <summary>
        /// Validates the specified string in accordance with current list of selectable items. If no selectable items exist, validation will pass.
        /// </summary>
        /// <param name="value">The value to be validated.</param>
        /// <param name="units">The units.</param>
        /// <returns><c>true</c> if the value is either in the list of selectable items or no selectable items exist; otherwise, <c>false</c>.</returns>
        public bool Validate(string value, UnitSystem units = UnitSystem.Metric)
        {
            // Units is recorded even if validation fails, because SetValue picks its unit from it.
            Units = units;

            if (_unitValidator != null)
            {
                // A validator takes precedence over the list and also receives null values.
                return _unitValidator(value, units);
            }

            if (_validator != null)
            {
                return _validator(value);
            }

            if (value == null)
            {
                return false;
            }

            // An empty list accepts any non-null value.
            if (SelectableItems != null && SelectableItems.Count > 0)
            {
                foreach (var selectableItem in SelectableItems)
                {
                    // Comparison ignores case through ToLower in the current culture, so "Auto"
                    // matches "AUTO". Null entries are skipped.
                    if (selectableItem != null && selectableItem.ToLower() == value.ToLower())
                    {
                        return true;
                    }
                }
                return false;
            }
            return true;
        }

        protected virtual void RaiseSelectableItemsChanged()
        {
            var handler = SelectableItemsChanged;
            handler?.Invoke(this, EventArgs.Empty);
        }
    }
}
