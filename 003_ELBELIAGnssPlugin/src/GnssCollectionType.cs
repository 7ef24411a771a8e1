/*
 * Models GNSS collection types as an open set of named values. There are two built-in values,
 * PlotEvents (0) and EnterPress (1); Register adds custom types to a static list, and handlers of
 * GetCollectionTypesRequested can add more each time the list is requested. Equality and hashing
 * use only Name, so duplicate names are merged wherever Contains is used. Tracker lookup is
 * delegated to handlers of GetTrackerRequest. The formatter converts between these values and the
 * pick-list strings and integers used by device properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// Custom serialization stores the three fields under the keys "Name", "IntValue" and
    /// "DisplayName", and the protected constructor reads back the same keys.
    /// </summary>
    [Serializable]
    public class GnssCollectionType : IEquatable<GnssCollectionType>, ISerializable
    {
        /// <summary>
        /// A static list shared by every caller; Register adds to it and no member here removes
        /// entries.
        /// </summary>
        private static readonly List<GnssCollectionType> CustomTypes = new List<GnssCollectionType>();

        private string _displayName;
        private int _intValue;
        private string _typeName;

        protected GnssCollectionType(SerializationInfo info, StreamingContext context)
        {
            _typeName = info.GetString("Name");
            _intValue = info.GetInt32("IntValue");
            _displayName = info.GetString("DisplayName");
        }

        protected GnssCollectionType(string typeName, int intValue, string displayName)
        {
            _typeName = typeName;
            _intValue = intValue;
            _displayName = displayName;
        }

        protected GnssCollectionType()
        {
        }

        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; }
        }

        /// <summary>
        /// Each read builds a new instance; different instances still compare equal because
        /// equality is by Name.
        /// </summary>
        public static GnssCollectionType EnterPress => new GnssCollectionType(nameof(EnterPress), 1,
            Properties.Resources.Enter_Press);

        public int IntValue
        {
            get { return _intValue; }
            set { _intValue = value; }
        }

        public string Name
        {
            get { return _typeName; }
            set { _typeName = value; }
        }

        public static GnssCollectionType PlotEvents =>
            new GnssCollectionType(nameof(PlotEvents), 0, Properties.Resources.Plot_Events);

        /// <summary>
        /// Only _typeName is compared, so two types with the same name but different IntValue or
        /// DisplayName are equal. Unlike Equals(object), this overload does not check the runtime
        /// type.
        /// </summary>
        public bool Equals(GnssCollectionType other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return string.Equals(_typeName, other._typeName);
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Name", _typeName);
            info.AddValue("IntValue", _intValue);
            info.AddValue("DisplayName", _displayName);
        }

        public static event EventHandler<GetGnssCollectionTypeArgs> GetCollectionTypesRequested;

        /// <summary>
        /// Resulting order: PlotEvents and EnterPress (added by the args constructor), then custom
        /// types in registration order, then whatever handlers add. AddType drops any name that is
        /// already present.
        /// </summary>
        public static IReadOnlyList<GnssCollectionType> GetGnssCollectionTypes()
        {
            var args = new GetGnssCollectionTypeArgs();

            foreach (var item in CustomTypes)
                args.AddType(item);

            RaiseGetCollectionTypes(args);
            return args.Types;
        }

        /// <summary>
        /// Returns null when no handler sets Tracker on the args.
        /// </summary>
        public static PlotPositionTracker GetTracker(GnssCollectionType collectionType)
        {
            var args = new GetTrackerRequestArgs(collectionType);

            RaiseGetTrackerRequest(args);

            return args.Tracker;
        }

        public static event EventHandler<GetTrackerRequestArgs> GetTrackerRequest;

        /// <summary>
        /// The static object.Equals returns true when both sides are null and false when only one
        /// is; otherwise it calls the Equals(object) override.
        /// </summary>
        public static bool operator ==(GnssCollectionType left, GnssCollectionType right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(GnssCollectionType left, GnssCollectionType right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Returns the new instance even when the name is already listed, while the list keeps the
        /// earlier entry. For example, Register("X",5,"a") followed by Register("X",6,"b") leaves
        /// the 5/"a" entry stored but returns the 6/"b" object.
        /// </summary>
        public static GnssCollectionType Register(string typeName,
            int intValue, string displayName)
        {
            var collectionType = new GnssCollectionType(typeName, intValue, displayName);

            if (!CustomTypes.Contains(collectionType))
                CustomTypes.Add(collectionType);

            return collectionType;
        }

        /// <summary>
        /// The handler is copied to a local before the null check; the sender is null because the
        /// event is static.
        /// </summary>
        protected static void RaiseGetTrackerRequest(GetTrackerRequestArgs e)
        {
            var handler = GetTrackerRequest;
            handler?.Invoke(null, e);
        }

        private static void RaiseGetCollectionTypes(GetGnssCollectionTypeArgs e)
        {
            var handler = GetCollectionTypesRequested;
            handler?.Invoke(null, e);
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Requires the exact runtime type, so an instance of a subclass does not equal a base
            // instance through this overload.
            if (obj.GetType() != GetType())
                return false;

            return Equals((GnssCollectionType)obj);
        }

        /// <summary>
        /// Hashing uses the same field as Equals, so equal values hash alike; a null name hashes to
        /// 0.
        /// </summary>
        public override int GetHashCode()
        {
            if (_typeName == null)
                return 0;

            return _typeName.GetHashCode();
        }

        public override string ToString()
        {
            return _typeName ?? string.Empty;
        }
    }

    /// <summary>
    /// Starts with the two built-in types, so every request contains them first.
    /// </summary>
    public class GetGnssCollectionTypeArgs
    {
        private readonly List<GnssCollectionType> _types = new List<GnssCollectionType>();

        public GetGnssCollectionTypeArgs()
        {
            _types.Add(GnssCollectionType.PlotEvents);
            _types.Add(GnssCollectionType.EnterPress);
        }

        public IReadOnlyList<GnssCollectionType> Types
        {
            get { return _types; }
        }

        /// <summary>
        /// Contains uses the name-based Equals, so a second type with the same Name is ignored.
        /// </summary>
        public void AddType(GnssCollectionType type)
        {
            if (!_types.Contains(type))
                _types.Add(type);
        }
    }

    public class GetTrackerRequestArgs
    {
        public GetTrackerRequestArgs(GnssCollectionType typeRequested)
        {
            TypeRequested = typeRequested;
        }

        public PlotPositionTracker Tracker { get; set; }
        public GnssCollectionType TypeRequested { get; }
    }

    internal class GnssCollectionTypeFormatter : PickListValueFormatter
    {
        public override IList<string> PickListValues
        {
            get
            {
                // Each read raises the request event again and rebuilds the list.
                return Types.Select(item => item.DisplayName).ToList();
            }
        }

        private IReadOnlyList<GnssCollectionType> Types => GnssCollectionType.GetGnssCollectionTypes();

        public override int? GetValueAsInt(object value)
        {
            if (value is GnssCollectionType colType)
                return colType.IntValue;

            return null;
        }

        public override string GetValueAsString(object value, Units unit)
        {
            if (value is GnssCollectionType colType)
                return colType.DisplayName ?? colType.Name;

            return null;
        }

        /// <summary>
        /// Returns the first type in list order with that IntValue, or null. Built-ins come first,
        /// so 1 gives EnterPress even if a custom type also uses 1.
        /// </summary>
        public override object GetValueFromInt(int value)
        {
            return Types.FirstOrDefault(type => type.IntValue == value);
        }

        /// <summary>
        /// A display-name match is preferred; only when no display name matches is the string
        /// compared with Name. For example, "EnterPress" matches by Name unless some display name
        /// equals it.
        /// </summary>
        public override object GetValueFromString(string value)
        {
            var type = Types.FirstOrDefault(type => type.DisplayName.Equals(value));

            if (type != null)
                return type;

            return Types.FirstOrDefault(type => type.Name.Equals(value));
        }
    }
}
