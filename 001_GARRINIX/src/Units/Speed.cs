/*
 * Represents a speed held as a single meters-per-second value, which the other unit properties
 * convert to and from through UnitConverter on every get and set. The arithmetic, comparison and
 * equality members all compare or combine that stored value. ToString chooses its display unit by
 * magnitude, and ToUnit returns the value in a requested speed unit.
 */
using SELVEREN.Common.Units;
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace GARRINIX.Units
{
    public struct Speed
    {
        public Speed(Speed src) { MetersPerSecond = src.MetersPerSecond; }
        /// <summary>
        /// A null argument becomes a speed of zero rather than failing.
        /// </summary>
        public Speed(double? metersPerSecond) { MetersPerSecond = metersPerSecond ?? 0; }
        /// <summary>
        /// The converted properties carry XmlIgnore and JsonIgnore, so serializers skip them and
        /// only the stored meters-per-second value is written and read back.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]

        public double KilometersPerHour
        {
            get => UnitConverter.ConvertValue(this.MetersPerSecond, Unit.MetersPerSecond, Unit.KilometersPerHour);
            set => this.MetersPerSecond = UnitConverter.ConvertValue(value, Unit.KilometersPerHour, Unit.MetersPerSecond);
        }
        /// <summary>
        /// This is the only stored field, so every other property reads and writes through it.
        /// </summary>
        public double MetersPerSecond { get; set; }

        [XmlIgnore]
        [JsonIgnore]

        public double FeetPerSecond
        {
            get => UnitConverter.ConvertValue(this.MetersPerSecond, Unit.MetersPerSecond, Unit.FeetPerSecond);
            set => this.MetersPerSecond = UnitConverter.ConvertValue(value, Unit.FeetPerSecond, Unit.MetersPerSecond);
        }

        [XmlIgnore]
        [JsonIgnore]

        public double MilesPerHour
        {
            get => UnitConverter.ConvertValue(this.MetersPerSecond, Unit.MetersPerSecond, Unit.MilesPerHour);
            set => this.MetersPerSecond = UnitConverter.ConvertValue(value, Unit.MilesPerHour, Unit.MetersPerSecond);
        }

        [XmlIgnore]
        [JsonIgnore]

        public double Knots
        {
            get => UnitConverter.ConvertValue(this.MetersPerSecond, Unit.MetersPerSecond, Unit.Knots);
            set => this.MetersPerSecond = UnitConverter.ConvertValue(value, Unit.Knots, Unit.MetersPerSecond);
        }

        public static Speed operator +(Speed d1, Speed d2)
        {
            return new Speed(d1.MetersPerSecond + d2.MetersPerSecond);
        }
        public static Speed operator -(Speed d1, Speed d2)
        {
            return new Speed(d1.MetersPerSecond - d2.MetersPerSecond);
        }
        /// <summary>
        /// Multiplication and division combine raw meters-per-second values and wrap the result as
        /// a Speed, so 2 m/s times 3 m/s gives a Speed of 6. Dividing by a zero speed uses double
        /// division, which yields infinity or NaN instead of throwing.
        /// </summary>
        public static Speed operator *(Speed d1, Speed d2)
        {
            return new Speed(d1.MetersPerSecond * d2.MetersPerSecond);
        }
        public static Speed operator /(Speed d1, Speed d2)
        {
            return new Speed(d1.MetersPerSecond / d2.MetersPerSecond);
        }

        public static bool operator <(Speed d1, Speed d2)
        {
            return d1.MetersPerSecond < d2.MetersPerSecond;
        }
        public static bool operator >(Speed d1, Speed d2)
        {
            return d1.MetersPerSecond > d2.MetersPerSecond;
        }
        public static bool operator <=(Speed d1, Speed d2)
        {
            return d1.MetersPerSecond <= d2.MetersPerSecond;
        }
        public static bool operator >=(Speed d1, Speed d2)
        {
            return d1.MetersPerSecond >= d2.MetersPerSecond;
        }
        /// <summary>
        /// This is an exact double comparison, so values that differ only by conversion rounding
        /// count as unequal.
        /// </summary>
        public static bool operator ==(Speed d1, Speed d2)
        {
            return d1.MetersPerSecond == d2.MetersPerSecond;
        }
        public static bool operator !=(Speed d1, Speed d2)
        {
            return d1.MetersPerSecond != d2.MetersPerSecond;
        }

        /// <summary>
        /// The hash comes from the same value Equals compares, so equal speeds hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return this.MetersPerSecond.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj is Speed)
            {
                Speed d = (Speed)obj;
                return this.MetersPerSecond == d.MetersPerSecond;
            }
            else
            {
                // For a null or non-Speed argument, ValueType.Equals returns false.
                return base.Equals(obj);
            }
        }

        public override string ToString()
        {
            // Speeds above 5 m/s are shown in km/h, so 10 m/s prints as 36 through KphFormat.
            // Exactly 5 m/s or less prints in meters per second.
            return this.MetersPerSecond > 5 ?
                String.Format(Properties.Resources.KphFormat, this.KilometersPerHour) :
                String.Format(Properties.Resources.MeterPerSecondFormat, this.MetersPerSecond);
        }

        public double ToUnit(Unit to)
        {
            if (to.Equals(Unit.KilometersPerHour)) return this.KilometersPerHour;
            if (to.Equals(Unit.MilesPerHour)) return this.MilesPerHour;
            if (to.Equals(Unit.FeetPerSecond)) return this.FeetPerSecond;
            if (to.Equals(Unit.MetersPerSecond)) return this.MetersPerSecond;
            if (to.Equals(Unit.Knots)) return this.Knots;
            // Any unit other than the five speed units handled above throws.
            throw new InvalidOperationException(GARRINIX.Properties.Resources.InvalidUnitForSpeed);
        }
    }
}
