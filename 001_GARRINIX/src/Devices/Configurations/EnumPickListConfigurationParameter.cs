using System;
using System.Collections.Generic;
using System.Linq;


namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    /// A pick list built from every value of the enum T, each shown under the name from
    /// GetDisplayValue.
    /// </summary>
    public abstract class EnumPickListConfigurationParameter<T> : PickListConfigurationParameter
        where T : struct
    {
        private IReadOnlyDictionary<string, T> _displayValues;

        /// <summary>
        ///     Creates the pick list configuration parameter with a <see cref="T" /> selected item.
        /// </summary>
        /// <param name="parent">The parent configuration to which the pick list is associated.</param>
        /// <param name="selectedItem">The initial selected item.</param>
        protected EnumPickListConfigurationParameter(ReceiverConfiguration parent, T selectedItem)
            : base(parent)
        {
            // This reads AvailableItems from the constructor. GetDisplayValue, IsEligible,
            // GetDescription and SortItems overrides therefore run before the derived constructor
            // body and must not rely on its fields. If selectedItem is missing or ineligible,
            // SelectedItem stays null.
            foreach (var item in AvailableItems)
            {
                if (item.Item.Equals(selectedItem))
                {
                    SelectedItem = item;
                    return;
                }
            }
        }

        protected EnumPickListConfigurationParameter(ReceiverConfiguration parent)
            : base(parent)
        {
        }

        /// <summary>
        ///     Gets the available items that are part of the pick list.
        /// </summary>
        /// <value>
        ///     The available items.
        /// </value>
        public sealed override IList<PickListItem> AvailableItems
        {
            // Rebuilt on every read, so eligibility and sorting follow current state. New items
            // still equal earlier ones with the same Item.
            get
            {
                var displayItems = new List<PickListItem>();

                // Sorting a copy leaves the cached dictionary untouched. Without an override the
                // order is whatever the dictionary yields.
                var displayValuesList = DisplayValues.ToList();
                SortItems(displayValuesList);
                foreach (var keyValuePair in displayValuesList)
                {
                    var pickListItem = new PickListItem(keyValuePair.Value, keyValuePair.Key)
                    {
                        Description = GetDescription(keyValuePair.Value)
                    };
                    
                    if (IsEligible(pickListItem, keyValuePair.Value))
                    {
                        displayItems.Add(pickListItem);
                    }
                }

                return displayItems;
            }
        }

        /// <summary>
        ///     Gets the display values.
        /// </summary>
        /// <remarks>
        ///     The dictionary is an unordered collection and should be treated as such.
        /// </remarks>
        /// <value>
        ///     The display values.
        /// </value>
        public IReadOnlyDictionary<string, T> DisplayValues
        {
            // Built once and cached, so later changes to what GetDisplayValue returns are not
            // picked up.
            get { return _displayValues ?? (_displayValues = CreateDisplayValues()); }
        }

        /// <summary>
        ///     Gets the types.
        /// </summary>
        /// <value>
        ///     The types.
        /// </value>
        protected IReadOnlyList<T> Types => Enum.GetValues(typeof(T)).Cast<T>().ToList();

        /// <summary>
        ///     Converts the <see cref="T" /> parameter to a display name.
        /// </summary>
        /// <param name="type">Type of the parameter to get the display name for.</param>
        /// <returns>The display name of the parameter type.</returns>
        public string ConvertToDisplay(T type)
        {
            foreach (var valuePair in DisplayValues)
            {
                if (type.Equals(valuePair.Value))
                {
                    return valuePair.Key;
                }
            }

            // Values with no display entry fall back to the enum name, or the number if unnamed.
            return type.ToString();
        }

        public override List<Tuple<string, string>> GetAdditionalDescriptions()
        {
            return AvailableItems.Where(item => !string.IsNullOrEmpty(item.Description))
                                 .Select(item => new Tuple<string, string>(item.DisplayName, item.Description))
                                 .ToList();
        }

        /// <summary>
        ///     Gets the <see cref="PickListItem" /> with the specified enum value.
        /// </summary>
        /// <param name="enumValue">The enum value.</param>
        /// <returns></returns>
        public PickListItem GetItem(T enumValue)
        {
            return AvailableItems.FirstOrDefault(item => enumValue.Equals(item.Item));
        }

        /// <summary>
        ///     Gets the int value or <c>null</c> for equivalent of 'None' or <see cref="T" /> value for the <c>null</c>.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public int? GetValueAsInt(object value)
        {
            // For example, 3 gives 3, "3" gives 3, "" gives null, and a display or enum name gives
            // its underlying value.
            switch (value)
            {
                case int intValue:
                    return intValue;
                case string stringValue:
                {
                    if (string.IsNullOrEmpty(stringValue))
                    {
                        return null;
                    }

                    if (int.TryParse(stringValue, out var intParseResult))
                    {
                        return intParseResult;
                    }

                    // An unrecognised string makes GetValueFromString return null, which
                    // gives null here.
                    var result = GetValueFromString(stringValue);
                    if (result == null)
                    {
                        return null;
                    }

                    return Convert.ToInt32((T)result);
                }
                default:
                    try
                    {
                        // A null value also lands here, and Convert.ToInt32 returns 0 for it. Only
                        // values that cannot convert yield null.
                        return Convert.ToInt32(value);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
            }
        }

        /// <summary>
        ///     Gets the value of the pick list item converted to the display version of the item.
        /// </summary>
        /// <param name="value">The item.</param>
        /// <returns></returns>
        public string GetValueAsString(object value)
        {
            switch (value)
            {
                case T enumValue:
                    return ConvertToDisplay(enumValue);
                case int intValue:
                    // Casting a boxed int to T works only when T's underlying type is int.
                    // Otherwise it throws InvalidCastException.
                    var item = (T)(object)intValue;
                    return ConvertToDisplay(item);
                default:
                    // Strings pass through unchanged, and any other type gives null.
                    return value as string;
            }
        }

        /// <summary>
        ///     Gets the value associated with the enumeration stored as int.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public object GetValueFromInt(int value)
        {
            return (T) (object) value;
        }

        public object GetValueFromString(string value)
        {
            // Lookup order is exact display name (case-sensitive), then enum name ignoring case.
            // value must not be null, since ContainsKey throws on null.
            if (DisplayValues.ContainsKey(value))
            {
                return DisplayValues[value];
            }

            if (Enum.TryParse(value, true, out T result))
            {
                return result;
            }

            if (int.TryParse(value, out var intResult))
            {
                return (T)(object) intResult;
            }

            return null;
        }

        /// <summary>
        ///     Selects the item with the specified enumeration value.
        /// </summary>
        /// <param name="enumValue">The enumeration value.</param>
        public void Select(T enumValue)
        {
            // An ineligible or unknown value clears the selection to null.
            SelectedItem = GetItem(enumValue);
        }

        /// <summary>
        ///     Creates the items to be included as part of the pick list.
        /// </summary>
        /// <returns></returns>
        protected virtual IReadOnlyDictionary<string, T> CreateDisplayValues()
        {
            var displayValues = new Dictionary<string, T>();
            foreach (var type in Types)
            {
                var display = GetDisplayValue(type);
                // Display names must be unique. Add throws ArgumentException if two values share
                // one.
                displayValues.Add(display, type);
            }

            return displayValues;
        }

        protected abstract string GetDisplayValue(T type);

        protected virtual string GetDescription(T value)
        {
            return null;
        }

        protected virtual bool IsEligible(PickListItem value, T enumValue)
        {
            return true;
        }

        protected virtual void SortItems(List<KeyValuePair<string, T>> displayValues)
        {
        }
    }
}
