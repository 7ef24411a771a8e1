/*
 * Projects GNSS points ahead of or behind an antenna fix along the current heading, using fixed
 * width and length offsets. The constructor computes the device position, the last boom position,
 * and the points reached after the start and stop lead times at the average speed. Heading comes
 * from the fix's true heading, or else from a field AB line chosen by the navigator's direction.
 * Range lookups and heading checks pick a region from the FieldCreator, taking the only region
 * directly when there is just one.
 */
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Navigation;
using ELBELIA.Sprayer.Maps;
using ELBELIA.Sprayer.Utilities;
using SELVEREN.Common.Units;
using SELVEREN.Common.Core.Units;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using GARRINIX.Units;
using static ELBELIA.Gnss.Plugin.GnssAttachment;

namespace ELBELIA.Sprayer.Device;

public class OffsetPositions : IOffsetPositions
{
    private readonly FieldCreator _fieldCreator;
    private readonly INavigator _navigator;
    private readonly ISprayerDevice _sprayerDevice;
    private UnitValue _centerWidthOffset;
    private UnitValue _lengthOffset;

    public OffsetPositions(
        GnssPosition antennaPosition,
        Speed averageSpeed,
        UnitValue centerWidthOffset,
        UnitValue lengthOffset,
        FieldCreator fieldCreator,
        ISprayerDevice sprayerDevice,
        INavigator navigator)
    {
        AntennaPosition = antennaPosition ?? throw new ArgumentNullException(nameof(antennaPosition));
        AverageSpeed = averageSpeed;
        _centerWidthOffset = centerWidthOffset;
        _lengthOffset = lengthOffset;
        _fieldCreator = fieldCreator ?? throw new ArgumentNullException(nameof(fieldCreator));
        _sprayerDevice = sprayerDevice ?? throw new ArgumentNullException(nameof(sprayerDevice));
        _navigator = navigator ?? throw new ArgumentNullException(nameof(navigator));

        // These operations need to be in a very close scope in order to reduce errors across the offset calculations
        // due to the machine changing location between the calls.
        var offsetCenterWidth = _centerWidthOffset.ConvertTo(Unit.Meter);
        // Height is never offset: only width and length move the projected point.
        var zeroHeightOffset = new UnitValue(0, Unit.Inches);
        var offsetLength = _lengthOffset.ConvertTo(Unit.Meter).ToDouble();
        var heading = GetHeading(AntennaPosition, _fieldCreator, _navigator);

        // Now compute all positions independently...
        DevicePosition = GetBoomPosition(0);
        // ActiveBoomCount is passed as the boom number, so the last boom is reached by using that
        // count as the index into the boom spacing.
        LastBoomPosition = GetBoomPosition(_sprayerDevice.ActiveBoomCount);
        // Speed in m/s times the lead time scaled by 0.001 gives metres. For example, 2 m/s with a
        // lead time of 500 gives 1 m, and with a 3 m length offset the projected point sits 4 m
        // along the heading.
        var stopLeadDistance = averageSpeed.MetersPerSecond * (_sprayerDevice.StopLeadTime * 0.001);
        var totalStopLength = offsetLength + stopLeadDistance;
        var startLeadDistance = averageSpeed.MetersPerSecond * (_sprayerDevice.StartLeadTime * 0.001);
        var totalStartLength = offsetLength + startLeadDistance;
        // The stop and start projections share the width offset and heading and differ only in
        // their lead distance.
        ProjectedStopLeadTimePosition = ApplyOffset(AntennaPosition, offsetCenterWidth,
            new UnitValue(totalStopLength, Unit.Meter), zeroHeightOffset, heading);
        ProjectedStartLeadTimePosition = ApplyOffset(AntennaPosition, offsetCenterWidth,
            new UnitValue(totalStartLength, Unit.Meter), zeroHeightOffset, heading);
    }

    public GnssPosition AntennaPosition { get; }
    public Speed AverageSpeed { get; }
    public GnssPosition DevicePosition { get; }
    public GnssPosition LastBoomPosition { get; }
    public GnssPosition ProjectedStartLeadTimePosition { get; }
    public GnssPosition ProjectedStopLeadTimePosition { get; }

    public int? GetRangeForBoom(int boomNumber)
    {
        var boomPosition = GetBoomPosition(boomNumber);

        var region = _fieldCreator.Regions.Length == 1
            ? _fieldCreator.Regions[0]
            : _fieldCreator.GetRegionFromPoint(boomPosition);
        // If several regions exist and none contains the boom point, the region is null and so is
        // the range.
        return region?.GetRangeFromPoint(boomPosition);
    }

    public int? GetNextRangeForBoom(int boomNumber, NavigationDirection navigationDirection)
    {
        var boomPosition = GetBoomPosition(boomNumber);

        var region = _fieldCreator.Regions.Length == 1
            ? _fieldCreator.Regions[0]
            : _fieldCreator.GetRegionFromPoint(boomPosition);

        // Only LeftToRight and RightToLeft pick a range, above or below the boom point
        // respectively. Any other direction throws.
        return navigationDirection switch
        {
            NavigationDirection.LeftToRight => region?.GetRangeAbovePoint(boomPosition),
            NavigationDirection.RightToLeft => region?.GetRangeBelowPoint(boomPosition),
            _ => throw new ArgumentOutOfRangeException(nameof(navigationDirection), navigationDirection, null)
        };
    }

    /// <summary>
    /// The total boom spacing for the boom number, given in centimetres, is converted to metres and
    /// subtracted from the length offset. For example, with a 3 m offset and 150 cm of spacing the
    /// boom point lands 1.5 m along the heading.
    /// </summary>
    public GnssPosition GetBoomPosition(int boomNumber)
    {
        // These operations need to be in a very close scope in order to reduce errors across the offset calculations
        // due to the machine changing location between the calls.
        var offsetCenterWidth = _centerWidthOffset.ConvertTo(Unit.Meter);
        var zeroHeightOffset = new UnitValue(0, Unit.Inches);
        var offsetLength = _lengthOffset.ConvertTo(Unit.Meter).ToDouble();
        var heading = GetHeading(AntennaPosition, _fieldCreator, _navigator);

        var totalBoomSpacing = 
            UnitConverter.ConvertValue(_sprayerDevice.GetTotalBoomSpacing(boomNumber), Unit.Centimeters, Unit.Meter);
        return ApplyOffset(
            AntennaPosition,
            offsetCenterWidth,
            new UnitValue(offsetLength - totalBoomSpacing, Unit.Meter),
            zeroHeightOffset,
            heading);
    }

    /// <summary>
    /// Returns true when the current heading lies within 45 degrees either side of the AB-line
    /// bearing mapped to the requested direction.
    /// </summary>
    public bool HeadingMatches(NavigationDirection navigationDirection)
    {
        var heading = GetHeading(AntennaPosition, _fieldCreator, _navigator);
        // With several regions it uses the one holding the antenna and falls back to the first
        // region when the lookup finds none.
        var region = _fieldCreator.Regions.Length != 1
            ? _fieldCreator.GetRegionFromPoint(AntennaPosition) ?? _fieldCreator.Regions[0]
            : _fieldCreator.Regions[0];
        var axis = navigationDirection switch
        {
            NavigationDirection.LeftToRight => region.ABLine.BottomToTopBearing,
            NavigationDirection.RightToLeft => region.ABLine.TopToBottomBearing,
            NavigationDirection.BottomToTop => region.ABLine.RightToLeftBearing,
            NavigationDirection.TopToBottom => region.ABLine.LeftToRightBearing,
            _ => throw new InvalidOperationException("Invalid Navigation Direction")
        };
        // For example, an axis of 90 with a heading of 120 gives 30, which is at most 45, so the
        // result is true.
        return Math.Abs(CustomMath.SmallestSignedAngleBetweenTwoBearings(axis, heading)) <= 45;
    }

    public static double GetHeading(
        GnssPosition? location, FieldCreator fieldCreator, INavigator navigator)
    {
        // With no location there is no plot and no row, so the first field AB line is used.
        var plot = location == null ? null : fieldCreator[location];
        var row = plot?.Row;
        var line = row == null 
            ? fieldCreator.FieldABLines[0]
            : fieldCreator.FieldABLines.First(l => l.Row <= row);
        // The fix's TrueHeading wins when present; otherwise the bearing comes from the chosen
        // line according to the navigator's primary direction.
        return location?.TrueHeading ?? navigator.CurrentPrimaryDirection switch
        {
            NavigationDirection.LeftToRight => line.BottomToTopBearing,
            NavigationDirection.RightToLeft => line.TopToBottomBearing,
            NavigationDirection.BottomToTop => line.RightToLeftBearing,
            NavigationDirection.TopToBottom => line.LeftToRightBearing,
            _ => throw new ArgumentOutOfRangeException(nameof(navigator))
        };
    }
}
