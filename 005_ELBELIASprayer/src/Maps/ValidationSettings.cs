using System.Collections.Immutable;
using ELBELIA.Alta.Navigation;
using ELBELIA.Sprayer.Device;
using SELVEREN.Common.Units;

namespace ELBELIA.Sprayer.Maps;

/// <summary>
/// Settings for checking a spray run against a treatment map; the lead times and margin stay null
/// unless supplied.
/// </summary>
public record ValidationSettings(
    PatternDirection Direction,
    double DriveSpeed,
    SprayMode SprayMode,
    string TreatmentId,
    ImmutableDictionary<string, int> TreatmentMapping,
    double? AlleyLength = null,
    int? StartLeadTime = null,
    int? StopLeadTime = null,
    double? DistanceMargin = null)
{
    /// <summary>
    /// Worked out on each read, so a copy made with another DriveSpeed reports its own. DriveSpeed is taken as km/h
    /// and turned into centimetres per millisecond.
    /// </summary>
    public double DriveSpeedCmPMs => Unit.MetersPerSecond.Convert(DriveSpeed, Unit.KilometersPerHour) * 100 / 1000;

    private ImmutableDictionary<int, string>? _flippedTreatmentMapping;
    /// <summary>
    /// Only positive map values are kept, so zero or negative entries never get a reverse lookup.
    /// Duplicate positive values throw when the dictionary is built.
    /// </summary>
    public ImmutableDictionary<int, string> FlippedTreatmentMapping => _flippedTreatmentMapping ??= 
        TreatmentMapping.Where(pair => pair.Value > 0).ToImmutableDictionary(pair => pair.Value, pair => pair.Key);
}
