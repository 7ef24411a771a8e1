/*
 * Turns one Satellite reading into a sky-plot marker. The constructor copies the angles and
 * signal-to-noise ratio, scales a radius from the diameter, and places the marker around a center
 * point that all instances share. It also derives a signal percentage and a status from the Id and
 * fix use. The commands post toasts with these values.
 */
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ELBELIA.Alta;

using GARRINIX.Geometry;
using GARRINIX.Positioning;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Mvvm.Notification;

using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin.ViewModels;

/// <summary>
/// Satellite view model
/// </summary>
public partial class SatelliteData : ViewModelBase
{
    private const int BorderWidth = 1;
    private const int MaxRadius = 180;
    private const int Padding = 0;

    private readonly double _diameter;
    private readonly int _signalToNoiseRatio;
    /// <summary>
    /// Static, so every instance shares one center; each constructor's call to CenterInTheMiddle
    /// overwrites it.
    /// </summary>
    private static readonly Point2D CenterPoint = new(0, 0);

    [ObservableProperty] private double _azimuth;
    [ObservableProperty] private double _elevation;
    [ObservableProperty] private string _id;
    private int _radius;
    private double _radiusMultiplier;
    [ObservableProperty] private SatelliteStatus _satelliteStatus;
    [ObservableProperty] private int _signalStrengthPercentage;
    [ObservableProperty] private double _xPositionFromCanvasLeft;
    [ObservableProperty] private double _yPositionFromCanvasTop;

    public SatelliteData(Satellite satellite, double diameter, double canvasSize, ILoggerFactory loggerFactory) :
        base(loggerFactory)
    {
        _signalToNoiseRatio = satellite.SignalToNoiseRatio;
        // Integer math, then clamped: an SNR of 35 gives 3500 / 70 = 50, and 84 gives 120, which
        // is clamped to 100.
        _signalStrengthPercentage = Math.Clamp(_signalToNoiseRatio * 100 / 70, 0, 100);

        Azimuth = satellite.Azimuth;
        Elevation = satellite.Elevation;
        _diameter = diameter;

        // Must run before the offsets below, which read _radiusMultiplier.
        UpdateRadius();

        CenterInTheMiddle((int)canvasSize);

        var xPadding = GetPlotXOffset();
        XPositionFromCanvasLeft = (int)CenterPoint.X + xPadding;
        var yPadding = GetPlotYOffset();
        YPositionFromCanvasTop = (int)CenterPoint.Y + yPadding;
        Id = satellite.Id.ToString(CultureInfo.InvariantCulture);

        // Set status using Id for a default. Can be overridden below.

        if (int.TryParse(Id, out var idInt))
        {
            // Ids 65 to 96 are Glonass and other numeric Ids are Gps; an unparsable Id keeps the
            // default status.
            SatelliteStatus = idInt switch
            {
                >= 65 and <= 96 => SatelliteStatus.Glonass,
                _ => SatelliteStatus.Gps,
            };
        }

        // This check wins, so a WAAS or EGNOS satellite stays WaasEgnos even when unused in the
        // fix.
        if (IsWaas || IsEgnos)
        {
            SatelliteStatus = SatelliteStatus.WaasEgnos;
        }
        else if (satellite.UsedInFix == false)
        {
            SatelliteStatus = SatelliteStatus.Inactive;
        }
    }

    /// <summary>
    /// An azimuth of exactly 0 counts as no data.
    /// </summary>
    public bool HasSkyPlotData => Azimuth > 0 && Elevation > 0;

    public bool IsEgnos => Id is "33" or "37" or "39" or "120" or "124" or "126";

    public bool IsGagan => Id is "40" or "41" or "127" or "128";

    public bool IsInUse { get; set; }

    public bool IsMsas => Id is "42" or "50" or "129" or "137";

    public bool IsSdcm => Id is "38" or "53" or "54" or "125" or "140" or "141";

    public bool IsWaas => Id is "46" or "48" or "51" or "133" or "135" or "138";

    private static int GetRadius(double diameter)
    {
        var roundedDiameter = Convert.ToInt16(diameter);
        // With border 1 and no padding, this is the rounded diameter minus 2; for example, 182
        // becomes 180.
        return roundedDiameter - (BorderWidth + Padding) * 2;
    }

    /// <summary>
    /// A radius of 180 gives 1.0, so one degree from zenith is one pixel.
    /// </summary>
    private static double GetRadiusMultiplier(int radius) => radius / (double)MaxRadius;

    public void CenterInTheMiddle(int canvasSize)
    {
        CenterPoint.X = canvasSize / 2.0;
        CenterPoint.Y = canvasSize / 2.0;
    }

    public int GetPlotXOffset()
    {
        // Zenith plots at the center and the horizon at 90 * multiplier; for example, elevation 30
        // and azimuth 90 at multiplier 1 give d = 60 and x = 60.
        var d = (90 - Elevation) * _radiusMultiplier;
        return Convert.ToInt32(d * Math.Sin(Azimuth * (Math.PI / 180.0)));
    }

    public int GetPlotYOffset()
    {
        var d = (90 - Elevation) * _radiusMultiplier;
        var yOffset = Convert.ToInt32(d * Math.Cos(Azimuth * (Math.PI / 180.0)));
        // Negated because canvas y grows downward, so azimuth 0 plots above the center.
        return -yOffset;
    }

    public void UpdateRadius()
    {
        _radius = GetRadius(_diameter);
        _radiusMultiplier = GetRadiusMultiplier(_radius);
    }

    [RelayCommand]
    private void Click()
    {
        var info = $"Az: {Azimuth} El: {Elevation}";
        ToastNotificationPost.Send(info, info, NotificationSeverity.Information);
    }

    [RelayCommand]
    private void ShowSignalStrengthInfo() => ToastNotificationPost.Send(string.Empty, $"{Id}: {SignalStrengthPercentage}% snr: {_signalToNoiseRatio}");
}
