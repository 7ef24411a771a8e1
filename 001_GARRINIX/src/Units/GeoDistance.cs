using System.Xml.Serialization;
using Newtonsoft.Json;

namespace GARRINIX.Units
{
    public struct GeoDistance
    {
        /// <summary>
        /// The international foot: 10 ft is 3.048 m and 1 mile is 1609.344 m.
        /// </summary>
        private const double MetersPerFoot = 0.3048;
        private const double MetersPerMile = 1609.344;

        public GeoDistance(double meters) { Meters = meters; }

        /// <summary>
        /// The only stored value and the only one serialized; every other unit property reads and
        /// writes through it.
        /// </summary>
        public double Meters { get; set; }

        /// <summary>
        /// Serializers skip the derived units, so a round trip writes and reads only Meters.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]

        public double Kilometers
        {
            get => this.Meters / 1000;
            set => this.Meters = value * 1000;
        }

        [XmlIgnore]
        [JsonIgnore]

        public double Feet
        {
            get => this.Meters / MetersPerFoot;
            set => this.Meters = value * MetersPerFoot;
        }

        [XmlIgnore]
        [JsonIgnore]

        public double Miles
        {
            get => this.Meters / MetersPerMile;
            set => this.Meters = value * MetersPerMile;
        }

        /// <summary>
        /// Comparisons use the stored meters only, so 1 km and 1000 m are both &lt;= and &gt;= each
        /// other.
        /// </summary>
        public static bool operator <(GeoDistance d1, GeoDistance d2)
        {
            return d1.Meters < d2.Meters;
        }
        public static bool operator >(GeoDistance d1, GeoDistance d2)
        {
            return d1.Meters > d2.Meters;
        }
        public static bool operator <=(GeoDistance d1, GeoDistance d2)
        {
            return d1.Meters <= d2.Meters;
        }
        public static bool operator >=(GeoDistance d1, GeoDistance d2)
        {
            return d1.Meters >= d2.Meters;
        }
    }
}
