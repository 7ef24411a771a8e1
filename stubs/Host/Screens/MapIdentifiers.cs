// Stand-in for the host program's map identifier and repetition types (ELBELIA.Alta.Map: Identifier, IdentifierData,
// IdentifierDataKey, ReservedIdentifiers; ELBELIA.Alta.Storage.Map: RepetitiveId, PlotDataChangedEventArgs<T>):
// the per-plot identifier values a map is imported with (treatments, entries ...) and the dated repetitions a
// repetitive trait keeps. Called members only.
using System.Globalization;
using ELBELIA.Alta.Storage.Map;

namespace ELBELIA.Alta.Map
{
    /// <summary>A column of per-plot identifier values of a map (an entry, a treatment ...).</summary>
    public class Identifier : IEquatable<Identifier>
    {
        public Identifier(string name, string? displayName = null)
        {
            Name = name;
            DisplayName = displayName ?? name;
        }

        public string Name { get; }

        public string DisplayName { get; }

        public bool Equals(Identifier? other) => other is not null && other.Name == Name;

        public override bool Equals(object? obj) => Equals(obj as Identifier);

        public override int GetHashCode() => Name.GetHashCode();

        public override string ToString() => Name;
    }

    /// <summary>The identifiers every map has.</summary>
    public static class ReservedIdentifiers
    {
        /// <summary>The plot's range and row, as the map shows them.</summary>
        public static readonly Identifier RangeRowIdentifier = new("Range/Row");
    }

    /// <summary>One identifier of one plot.</summary>
    public sealed record IdentifierDataKey(string IdentifierName, PlotKey PlotKey);

    /// <summary>An identifier's value for a plot.</summary>
    public sealed record IdentifierData(IdentifierDataKey Key, object? Value);
}

namespace ELBELIA.Alta.Storage.Map
{
    /// <summary>
    /// One dated repetition of a repetitive trait's data; <see cref="Today" /> (no date) is the data collected now.
    /// </summary>
    public readonly record struct RepetitiveId(DateTime? Value)
    {
        public static RepetitiveId Today => default;

        public static bool TryParse(string? text, out RepetitiveId repetitiveId)
        {
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date))
            {
                repetitiveId = new RepetitiveId(date);
                return true;
            }

            repetitiveId = Today;
            return false;
        }

        public override string ToString() => Value?.ToString("d", CultureInfo.CurrentCulture) ?? nameof(Today);
    }

    /// <summary>Data of a plot changed in the map.</summary>
    public class PlotDataChangedEventArgs<TKey> : EventArgs
    {
        public PlotDataChangedEventArgs(TKey dataKey) => DataKey = dataKey;

        public TKey DataKey { get; }
    }
}
