// Accuracy estimates, speed units and receiver update rates.
using GARRINIX.Devices;
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using GARRINIX.Units;
using SELVEREN.Common.Units;
using static Embedded.Tests.Garrinix.NmeaText;
using Xunit;
using static Embedded.Tests.Garrinix.GnssTestDoubles;

namespace Embedded.Tests.Garrinix;

public class AccuracyUnitsAndRatesTests
{
    [Fact]
    public void Estimated_errors_come_from_error_sources_and_dop_until_the_receiver_reports_its_own()
    {
        // UERE = sqrt(1 + 4 + 4 + 16) = 5 m.
        var sources = new GnssErrorSourceSettings
            { SatelliteClockErrors = 1, EphemerisErrors = 2, TroposphericEffects = 2, IonosphericEffect = 4 };
        var accuracy = new GnssPositionAccuracy(hDop: 1.2, vDop: 2.0, pDop: 2.3);

        // With sigma 2 the estimates are UERE × sigma × DOP: 5 × 2 × 1.2 = 12 m horizontal and 5 ×
        // 2 × 2.0 = 20 m vertical.
        accuracy.CalculateEstimatedErrors(sources, sigma: 2);
        Assert.Equal(5 * 2 * 1.2, accuracy.EstimatedHorizontalError!.Value, 9);
        Assert.Equal(5 * 2 * 2.0, accuracy.EstimatedVerticalError!.Value, 9);

        // GST latitude/longitude deviations replace the horizontal estimate, RRE replaces both.
        Assert.True(NmeaString.TryParseString(Line("GPGST,172814.0,0.5,4.0,2.0,30.0,3.0,4.0,6.0").TrimEnd(), out NmeaStringGst gst));
        accuracy.UpdateFromGst(gst);
        // Horizontal becomes sqrt(3² + 4²) = 5 m, while vertical keeps the DOP estimate of 20 m
        // even though GST carries an altitude deviation of 6.0.
        Assert.Equal((5.0, 20.0), (accuracy.EstimatedHorizontalError!.Value, accuracy.EstimatedVerticalError!.Value));
        // The RRE fields are 2 satellites (04 with residual 0.3, 05 with -0.2), then a horizontal
        // error of 0.7 and a vertical error of 1.1.
        Assert.True(NmeaString.TryParseString(Line("GPRRE,2,04,0.3,05,-0.2,0.7,1.1").TrimEnd(), out NmeaStringRre rre));
        accuracy.UpdateFromRre(rre);
        Assert.Equal((0.7, 1.1), (accuracy.EstimatedHorizontalError!.Value, accuracy.EstimatedVerticalError!.Value));

        // Without HDOP and VDOP there is nothing to estimate from.
        var noDop = new GnssPositionAccuracy(hDop: null, vDop: null, pDop: 2.3);
        noDop.CalculateEstimatedErrors(sources, sigma: 2);
        Assert.Null(noDop.EstimatedHorizontalError);
        Assert.Null(noDop.EstimatedVerticalError);
    }

    [Fact]
    public void Speed_converts_between_units()
    {
        var speed = new Speed { Knots = 10 };

        // A knot is 1.852 km/h, so 10 kn is 18.52 km/h, and 18.52 / 3.6 gives 5.144444 m/s.
        Assert.Equal(18.52, speed.KilometersPerHour, 9);
        Assert.Equal(5.144444, speed.MetersPerSecond, 6);
        Assert.Equal(11.507794, speed.MilesPerHour, 6);
        Assert.Equal(16.878099, speed.FeetPerSecond, 6);
        Assert.Equal(18.52, speed.ToUnit(Unit.KilometersPerHour), 9);
        // Meter is not a speed unit, so the conversion throws instead of returning a value.
        Assert.Throws<InvalidOperationException>(() => speed.ToUnit(Unit.Meter));
    }

    [Theory]
    [InlineData(ReceiverUpdateRates.One, 1000, 1.0)]
    [InlineData(ReceiverUpdateRates.Two, 500, 2.0)]
    [InlineData(ReceiverUpdateRates.Four, 250, 4.0)]
    [InlineData(ReceiverUpdateRates.Five, 200, 5.0)]
    [InlineData(ReceiverUpdateRates.Ten, 100, 10.0)]
    [InlineData(ReceiverUpdateRates.Twenty, 50, 20.0)]
    public void Update_rate_converts_to_and_from_period_and_frequency(ReceiverUpdateRates rate, int milliseconds, double hz)
    {
        Assert.Equal(milliseconds, rate.ToMilliseconds());
        Assert.Equal(rate, ReceiverUpdateRateExtensions.FromMilliseconds(milliseconds));
        Assert.Equal(hz, rate.ToHz());
        Assert.Equal(rate, hz.ToUpdateRate());
    }

    [Fact]
    public void Update_rate_of_five_seconds_and_out_of_range_periods()
    {
        Assert.Equal(5000, ReceiverUpdateRates.FiveSeconds.ToMilliseconds());
        Assert.Equal(ReceiverUpdateRates.FiveSeconds, ReceiverUpdateRateExtensions.FromMilliseconds(5000));
        // Periods with no matching rate, both 0 and 15000 ms, give Zero instead of throwing.
        Assert.Equal(ReceiverUpdateRates.Zero, ReceiverUpdateRateExtensions.FromMilliseconds(0));
        Assert.Equal(ReceiverUpdateRates.Zero, ReceiverUpdateRateExtensions.FromMilliseconds(15000));
    }
}
