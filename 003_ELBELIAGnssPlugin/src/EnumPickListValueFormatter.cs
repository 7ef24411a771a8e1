/*
 * Maps the enum type T to pick-list strings and converts values between enum members, their
 * integers and their display or name strings. Display text comes from an optional converter or,
 * without one, from the member's ToString. Display text for every member is cached in a dictionary
 * built on first use, and the visible pick list is filtered from that dictionary and cached as
 * well. String lookups match either the display text or the member name. Subclasses use the
 * protected constructor and override GetDisplayValue and OnShouldBeDisplayed.
 */
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Gnss.Plugin
{
    public class EnumPickListValueFormatter<T> : PickListValueFormatter
    {
        private readonly Func<T, string> _displayConvertFunc;
        private readonly Array _enumValues;
        private readonly Func<T, bool> _shouldDisplayFunc;

        /// <summary>
        /// Both caches are built once and never rebuilt.
        /// </summary>
        private Dictionary<T, string> _dictionary;
        private IList<string> _pickListValues;

        protected EnumPickListValueFormatter()
        {
            _enumValues = Enum.GetValues(typeof (T));
            _shouldDisplayFunc = OnShouldBeDisplayed;
        }

        public EnumPickListValueFormatter(Func<T, string> displayConvertFunc, Func<T, bool> shouldDisplayFunc = null)
            : this()
        {
            _displayConvertFunc = displayConvertFunc;
            // This overwrites the virtual default set by this(), so passing null here shows every
            // member.
            _shouldDisplayFunc = shouldDisplayFunc;
        }

        public override IList<string> PickListValues => _pickListValues ??= GetPickListDisplayValues();

        private Dictionary<T, string> PickListValueDictionary => _dictionary ??= CreateDictionary();

        public string ConvertToDisplay(T value) => GetDisplayValue(value);

        public override int? GetValueAsInt(object value)
        {
            if (value == null)
            {
                return null;
            }

            var s = value as string;

            if (s != null)
            {
                foreach (var kvp in PickListValueDictionary)
                {
                    // The first match in enum order wins, comparing the string against both the
                    // display text and the member name.
                    if (s == kvp.Value || s == kvp.Key.ToString())
                    {
                        return Convert.ToInt32(kvp.Key);
                    }
                }
            }

            // Only a value of exactly type T is converted; a boxed int or an unmatched string
            // gives null.
            return value.GetType() == typeof(T) ? Convert.ToInt32(value) : null;
        }

        public override string GetValueAsString(object value, Units unit)
        {
            if (value == null)
            {
                return null;
            }

            foreach (var kvp in PickListValueDictionary)
            {
                // The value is compared against both the display string and the enum member
                // itself, and the display text is returned for either match.
                if (value.Equals(kvp.Value) || value.Equals(kvp.Key))
                {
                    return kvp.Value;
                }
            }

            return Convert.ToString(value);
        }

        public override object GetValueFromInt(int value)
        {
            // The number is not checked against the defined members, and unboxing succeeds only
            // when T's underlying type is int.
            return (T)(object)value;
        }

        public override object GetValueFromString(string value)
        {
            if (value == null)
            {
                return null;
            }

            foreach (var kvp in PickListValueDictionary)
            {
                if (value.Equals(kvp.Value) || value.Equals(kvp.Key.ToString()))
                {
                    return kvp.Key;
                }
            }

            // With no match the result is the zero-valued member of T rather than null.
            return default(T);
        }

        protected virtual string GetDisplayValue(T enumValue)
        {
            if (_displayConvertFunc != null)
            {
                return _displayConvertFunc(enumValue);
            }

            return Convert.ToString(enumValue);
        }

        protected virtual bool OnShouldBeDisplayed(T arg) => true;

        private Dictionary<T, string> CreateDictionary()
        {
            var d = new Dictionary<T, string>();

            foreach (var enumObj in _enumValues)
            {
                var enumValue = (T)enumObj;
                var displayValue = GetDisplayValue(enumValue);

                d.Add(enumValue, displayValue);
            }

            return d;
        }

        private IList<string> GetPickListDisplayValues()
        {
            return PickListValueDictionary
                    .Where(item => _shouldDisplayFunc == null || _shouldDisplayFunc(item.Key))
                    .Select(item => item.Value)
                    .ToList();
        }
    }
}
