// Stand-in for small extension methods of the maker's core library (DorneBex.Core) that the sprayer's map code calls:
// an argument null check that hands the value back, and a for-each with the item's position.
using System.Runtime.CompilerServices;

namespace DorneBex.Core
{
    public static class CoreExtensions
    {
        /// <summary>The value itself; throws when it is null.</summary>
        public static T ThrowIfNull<T>(this T? value, [CallerArgumentExpression(nameof(value))] string? name = null) where T : class =>
            value ?? throw new ArgumentNullException(name);

        /// <summary>Runs the action on each item with its 0-based position.</summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T, int> action)
        {
            var index = 0;
            foreach (var item in source)
            {
                action(item, index++);
            }
        }
    }
}

namespace ELBELIA.Devices.DeviceProperties
{
    public static class DevicePropertyDisplayExtensions
    {
        /// <summary>The property's value as text in its display units (what the settings log shows).</summary>
        public static string GetConvertedValueAsStringInDisplayUnits(this IDeviceProperty property) => property.DisplayValue;
    }
}
