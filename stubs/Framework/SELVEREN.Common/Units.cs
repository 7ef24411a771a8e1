// Stand-in for the maker's units library (SELVEREN.Common.Units and .Core.Units, also JS.Common.Units and
// DorneBex.Core.Units): units with their factor to the base unit of their quantity, and values carried in a unit.
namespace SELVEREN.Common.Core.Units
{
    using SELVEREN.Common.Units;

    public enum UnitSystem
    {
        Metric,
        Imperial,
        Internal
    }

    public struct UnitValue
    {
        public UnitValue(double? value, Unit unit)
        {
            Value = value;
            Unit = unit;
        }

        public double? Value { get; }

        public Unit Unit { get; }

        /// <summary>The unit the value is in (same as <see cref="Unit"/>).</summary>
        public Unit Units => Unit;

        public UnitValue ConvertTo(Unit unit) =>
            new UnitValue(Value.HasValue ? UnitConverter.ConvertValue(Value.Value, Unit, unit) : null, unit);

        public double ToDouble() => Value ?? 0;
    }
}

namespace SELVEREN.Common.Units
{
    public sealed class Unit : IEquatable<Unit>
    {
        private Unit(string name, string quantity, double factor)
        {
            Name = name;
            Quantity = quantity;
            Factor = factor;
        }

        public string Name { get; }

        /// <summary>What the unit measures; only units of one quantity convert into each other.</summary>
        public string Quantity { get; }

        /// <summary>Size of one unit in the quantity's base unit (m, m/s, degree).</summary>
        public double Factor { get; }

        public static readonly Unit Meter = new Unit("m", "length", 1);
        public static readonly Unit Yard = new Unit("yd", "length", 0.9144);
        public static readonly Unit MetersPerSecond = new Unit("m/s", "speed", 1);
        public static readonly Unit KilometersPerHour = new Unit("km/h", "speed", 1000.0 / 3600.0);
        public static readonly Unit FeetPerSecond = new Unit("ft/s", "speed", 0.3048);
        public static readonly Unit MilesPerHour = new Unit("mph", "speed", 1609.344 / 3600.0);
        public static readonly Unit Knots = new Unit("kn", "speed", 1852.0 / 3600.0);
        public static readonly Unit Degrees = new Unit("°", "angle", 1);
        public static readonly Unit Millimeter = new Unit("mm", "length", 0.001);
        public static readonly Unit Centimeters = new Unit("cm", "length", 0.01);
        public static readonly Unit Centimeter = Centimeters;
        public static readonly Unit Inches = new Unit("in", "length", 0.0254);
        public static readonly Unit Feet = new Unit("ft", "length", 0.3048);
        public static readonly Unit Kilometer = new Unit("km", "length", 1000);
        public static readonly Unit Mile = new Unit("mi", "length", 1609.344);
        public static readonly Unit Milliseconds = new Unit("ms", "time", 0.001);
        public static readonly Unit Hertz = new Unit("Hz", "frequency", 1);
        public static readonly Unit None = new Unit("", "none", 1);
        public static readonly Unit Count = new Unit("", "count", 1);
        public static readonly Unit Seconds = new Unit("s", "time", 1);
        public static readonly Unit Minutes = new Unit("min", "time", 60);
        public static readonly Unit SquareMeters = new Unit("m²", "area", 1);
        public static readonly Unit Hectares = new Unit("ha", "area", 10000);
        public static readonly Unit Acres = new Unit("ac", "area", 4046.8564224);
        public static readonly Unit LitersPerMinute = new Unit("L/min", "flow", 1);
        public static readonly Unit GallonsPerMinute = new Unit("gal/min", "flow", 3.785411784);
        public static readonly Unit LitersPerHectare = new Unit("L/ha", "application rate", 1);
        public static readonly Unit GallonsPerAcre = new Unit("gal/ac", "application rate", 3.785411784 / 0.40468564224);
        public static readonly Unit PulsesPerLiter = new Unit("pulses/L", "pulse rate", 1);
        public static readonly Unit PulsesPerGallon = new Unit("pulses/gal", "pulse rate", 1 / 3.785411784);
        public static readonly Unit KiloPascals = new Unit("kPa", "pressure", 1);
        public static readonly Unit Psi = new Unit("psi", "pressure", 6.894757293168);
        public static readonly Unit HertzPerKiloPascal = new Unit("Hz/kPa", "pressure response", 1);
        public static readonly Unit HertzPerPsi = new Unit("Hz/psi", "pressure response", 1 / 6.894757293168);
        public static readonly Unit Kilograms = new Unit("kg", "mass", 1);
        public static readonly Unit Pounds = new Unit("lb", "mass", 0.45359237);
        public static readonly Unit KilogramsPerHectoliter = new Unit("kg/hl", "test weight", 1);

        /// <summary>A value given in <paramref name="from"/> expressed in this unit.</summary>
        public double Convert(double value, Unit from) => UnitConverter.ConvertValue(value, from, this);

        private static readonly Dictionary<string, Unit> Registered = new();

        /// <summary>The symbol shown after a value.</summary>
        public string ShortDisplay => Name;

        /// <summary>The unit's name in words; its symbol for the built-in units.</summary>
        public string DisplayName { get; private init; } = "";

        public string ToShortString() => ShortDisplay;

        public string LongDisplay => DisplayName.Length > 0 ? DisplayName : Name;

        /// <summary>Registers the unit with converters into it from units of another quantity (process wide).</summary>
        public static Unit Register(string shortDisplay, string displayName, string name, params UnitConversion[] conversions)
        {
            foreach (var conversion in conversions)
                UnitConverter.Add(conversion);
            return Registered.TryGetValue(name, out var unit) ? unit : Register(shortDisplay, displayName, name);
        }

        /// <summary>A unit of its own quantity (named <paramref name="name"/>), made once per name.</summary>
        public static Unit Register(string shortDisplay, string displayName, string name)
        {
            lock (Registered)
            {
                if (!Registered.TryGetValue(name, out var unit))
                    Registered[name] = unit = new Unit(shortDisplay, name, 1) { DisplayName = displayName };
                return unit;
            }
        }

        public bool Equals(Unit? other) => other is not null && Name == other.Name && Quantity == other.Quantity;

        public override bool Equals(object? obj) => Equals(obj as Unit);

        public override int GetHashCode() => HashCode.Combine(Name, Quantity);

        public override string ToString() => Name;
    }

    /// <summary>A registered conversion from the unit named <see cref="From" /> into the unit named <see cref="To" />.</summary>
    public sealed record UnitConversion(string From, string To, Func<object?, object?> Convert);

    public static class UnitConverter
    {
        private static readonly Dictionary<(string, string), UnitConversion> Conversions = new();

        public static double ConvertValue(double value, Unit from, Unit to)
        {
            lock (Conversions)
            {
                if (Conversions.TryGetValue((from.Name, to.Name), out var conversion))
                    return System.Convert.ToDouble(conversion.Convert(value), System.Globalization.CultureInfo.InvariantCulture);
            }

            if (from.Quantity != to.Quantity)
                throw new InvalidOperationException($"Cannot convert {from} to {to}.");
            return value * from.Factor / to.Factor;
        }

        /// <summary>Converts a value (a number or null), through a registered conversion where the quantities differ.</summary>
        public static object? ConvertValue(object? value, Unit from, Unit to) =>
            value == null ? null : ConvertValue(System.Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture), from, to);

        public static UnitConversion New(string from, string to, Func<object?, object?> convert) => new(from, to, convert);

        internal static void Add(UnitConversion conversion)
        {
            lock (Conversions)
                Conversions[(conversion.From, conversion.To)] = conversion;
        }
    }
}
