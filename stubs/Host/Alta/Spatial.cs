// Stand-in for the host program's spatial export model (ELBELIA.Alta.Spatial) and map list view models
// (ELBELIA.Alta.ViewModels.Maps): the attributes a map export writes. Called members only.
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.System;

namespace ELBELIA.Alta.Spatial
{
    public enum SpatialAttributeType
    {
        Property,
        Attribute,
        Trait
    }

    /// <summary>One column of a map export: a plot property or a trait.</summary>
    public class SpatialAttribute : IEquatable<SpatialAttribute>
    {
        public static readonly SpatialAttribute Range = new(nameof(Range), SpatialAttributeType.Property);
        public static readonly SpatialAttribute Row = new(nameof(Row), SpatialAttributeType.Property);
        public static readonly SpatialAttribute Cycle = new(nameof(Cycle), SpatialAttributeType.Property);
        public static readonly SpatialAttribute CollectionDate = new(nameof(CollectionDate), SpatialAttributeType.Property);
        public static readonly SpatialAttribute SequenceNumber = new(nameof(SequenceNumber), SpatialAttributeType.Property);

        public SpatialAttribute(string name, SpatialAttributeType type)
        {
            Name = name;
            SpatialAttributeType = type;
        }

        public SpatialAttribute(Trait trait)
            : this(trait.Name, SpatialAttributeType.Trait)
        {
            Trait = trait;
        }

        public string Name { get; }
        public SpatialAttributeType SpatialAttributeType { get; }
        public Trait? Trait { get; }

        public bool Equals(SpatialAttribute? other) =>
            other is not null && other.Name == Name && other.SpatialAttributeType == SpatialAttributeType;

        public override bool Equals(object? obj) => Equals(obj as SpatialAttribute);
        public override int GetHashCode() => HashCode.Combine(Name, SpatialAttributeType);
        public static bool operator ==(SpatialAttribute? a, SpatialAttribute? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(SpatialAttribute? a, SpatialAttribute? b) => !(a == b);
        public override string ToString() => Name;
    }
}

namespace ELBELIA.Alta.ViewModels.Maps
{
    /// <summary>A map of the map list.</summary>
    public class MapInfoViewModel
    {
        public MapInfoViewModel(SystemMapInfo mapInfo) => MapInfo = mapInfo;

        public SystemMapInfo MapInfo { get; }
    }
}
