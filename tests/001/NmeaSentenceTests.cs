// One NMEA sentence parsed into its record.
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using Xunit;

namespace Embedded.Tests.Garrinix;

public class NmeaSentenceTests
{
    /// <summary>
    /// Each case pairs a raw sentence with checks on the record type it must parse into.
    /// </summary>
    public static TheoryData<string, Action<NmeaString>> Sentences => new()
    {
        {
            "$GPGGA,123519.00,4807.038,N,01131.000,E,2,08,0.9,545.4,M,46.9,M,,*6A", s =>
            {
                var gga = Assert.IsType<NmeaStringGga>(s);
                Assert.Equal(new TimeSpan(12, 35, 19), gga.UtcTime!.Value.TimeOfDay);
                // Coordinates stay as the raw ddmm.mmm text, with the hemisphere as a separate
                // value.
                Assert.Equal(("4807.038", Direction.North, "01131.000", Direction.East),
                    (gga.Latitude, gga.NorthSouthIndicator, gga.Longitude, gga.EastWestIndicator));
                // The empty last two fields are still accepted; only the fields shown are checked.
                Assert.Equal((FixQuality.DGPS, 8, 0.9, 545.4, 46.9),
                    (gga.FixQuality, gga.SatelitesUsed!.Value, gga.Hdop!.Value, gga.MslAltitude, gga.GeoidSeparation!.Value));
            }
        },
        {
            "$GPGLL,4916.45,N,12311.12,W,225444,A,A*5C", s =>
            {
                var gll = Assert.IsType<NmeaStringGll>(s);
                Assert.Equal(("4916.45", Direction.North, "12311.12", Direction.West),
                    (gll.Latitude, gll.NorthSouthIndicator, gll.Longitude, gll.EastWestIndicator));
                Assert.Equal(new TimeSpan(22, 54, 44), gll.UtcTime!.Value.TimeOfDay);
            }
        },
        {
            "$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6A", s =>
            {
                var rmc = Assert.IsType<NmeaStringRmc>(s);
                // The date field is ddmmyy, so 230394 becomes 23 March 1994.
                Assert.Equal(new DateTime(1994, 3, 23), rmc.Date);
                // A time without fractional seconds (123519) parses as well.
                Assert.Equal(new TimeSpan(12, 35, 19), rmc.UtcTime!.Value.TimeOfDay);
                Assert.Equal(("4807.038", Direction.North, "01131.000", Direction.East),
                    (rmc.Latitude, rmc.NorthSouthIndicator, rmc.Longitude, rmc.EastWestIndicator));
                Assert.Equal((22.4, 84.4, 3.1), (rmc.SpeedOverGround!.Value, rmc.CourseOverGround!.Value, rmc.MagneticVariation!.Value));
            }
        },
        {
            "$GPGSA,A,3,04,05,,09,12,,,24,,,,,2.5,1.3,2.1*39", s =>
            {
                var gsa = Assert.IsType<NmeaStringGsa>(s);
                Assert.Equal((SatelliteSelection.Automatic, FixType.ThreeDimensional), (gsa.Mode1, gsa.FixType));
                // Empty satellite slots are skipped and the order of the rest is kept.
                Assert.Equal(new[] { 4, 5, 9, 12, 24 }, gsa.SatellitesInUse);
                Assert.Equal((2.5, 1.3, 2.1), (gsa.Pdop!.Value, gsa.Hdop!.Value, gsa.Vdop!.Value));
            }
        },
        {
            "$GPGSV,2,1,08,01,40,083,46,02,17,308,41,12,07,344,39,14,22,228,45*75", s =>
            {
                var gsv = Assert.IsType<NmeaStringGsv>(s);
                // Message 1 of 2 with 8 in view; this message carries only 4 of them.
                Assert.Equal((2, 1, 8), (gsv.NumberOfMessages!.Value, gsv.MessageNumber!.Value, gsv.NumberOfSatellitesInView!.Value));
                Assert.Equal(new[] { 1, 2, 12, 14 }, gsv.SatellitesInView.Select(sat => sat.Id));
                var first = gsv.SatellitesInView[0];
                // Leading zeros are dropped: azimuth 083 reads as 83.
                Assert.Equal((40, 83, 46), (first.Elevation, first.Azimuth, first.SignalToNoiseRatio));
            }
        },
        {
            "$GPGST,172814.0,0.006,0.023,0.020,273.6,0.023,0.020,0.031*6A", s =>
            {
                var gst = Assert.IsType<NmeaStringGst>(s);
                Assert.Equal(new TimeSpan(17, 28, 14), gst.UtcTime!.Value.TimeOfDay);
                Assert.Equal((0.006, 0.023, 0.020, 0.031),
                    (gst.TotalRmsStandardDeviation!.Value, gst.LatitudeErrorStandardDeviation!.Value,
                        gst.LongitudeErrorStandardDeviation!.Value, gst.AltitudeErrorStandardDeviation!.Value));
            }
        },
        {
            "$GPGBS,015509.00,-0.031,-0.186,0.219,19,0.000,-0.354,6.972*4D", s =>
            {
                var gbs = Assert.IsType<NmeaStringGbs>(s);
                Assert.Equal(new TimeSpan(1, 55, 9), gbs.UtcTime!.Value.TimeOfDay);
                Assert.Equal((-0.031, -0.186, 0.219, 19),
                    (gbs.LatitudeErrorEstimation!.Value, gbs.LongitudeErrorEstimation!.Value,
                        gbs.AltitudeErrorEstimation!.Value, gbs.PrnOfFailedSatellite!.Value));
            }
        },
        {
            "$GNGNS,112257.00,3844.24011,N,00908.43828,W,AN,19,0.6,406.110,-26.294,6.0,0138,S*39", s =>
            {
                var gns = Assert.IsType<NmeaStringGns>(s);
                Assert.Equal("GN", gns.Talker);
                Assert.Equal(("3844.24011", Direction.North, "00908.43828", Direction.West),
                    (gns.Latitude, gns.NorthSouthIndicator, gns.Longitude, gns.EastWestIndicator));
                // The two-letter mode field "AN" is split into one character per constellation.
                Assert.Equal(('A', 'N', 19, 0.6), (gns.GpsMode!.Value, gns.GlonassMode!.Value, gns.SatsInPosition!.Value, gns.Hdop!.Value));
                // The station id "0138" reads as the number 138.
                Assert.Equal((6.0, 138), (gns.AgeOfDiffCorr!.Value, gns.DiffRefStationId!.Value));
            }
        },
        {
            "$GPVTG,054.7,T,034.4,M,005.5,N,010.2,K*48", s =>
            {
                var vtg = Assert.IsType<NmeaStringVtg>(s);
                // Only the km/h speed is checked, not the knots field 005.5.
                Assert.Equal((54.7, 34.4, 10.2), (vtg.TrueCourse!.Value, vtg.MagneticCourse!.Value, vtg.MetricSpeed!.Value));
            }
        },
        {
            "$GPRRE,4,07,0.3,09,-0.2,17,0.1,26,-0.1,1.2,2.3*45", s =>
            {
                var rre = Assert.IsType<NmeaStringRre>(s);
                // After the count and the PRN/residual pairs, the last two fields are the
                // horizontal and vertical estimates.
                Assert.Equal((1.2, 2.3), (rre.HorizontalErrorEstimate!.Value, rre.VerticalErrorEstimate!.Value));
            }
        },
    };

    [Theory]
    [MemberData(nameof(Sentences))]
    public void Sentence_is_parsed_into_its_record(string sentence, Action<NmeaString> check)
    {
        Assert.True(NmeaString.IsNmeaString(sentence));
        Assert.True(NmeaString.HasValidChecksum(sentence));
        // The format and checksum checks are separate from parsing, and all three must pass.
        Assert.True(NmeaString.TryParseString(sentence, out var parsed));

        check(parsed);
        // The record writes the sentence back as it came (NmeaStringSet.AllStrings relies on this).
        Assert.Equal(sentence, parsed.ToString());
    }

    [Fact]
    public void Sentence_with_a_wrong_checksum_is_refused()
    {
        // One digit of the latitude changed in transit; the checksum still is the original's.
        Assert.False(NmeaString.HasValidChecksum("$GPGGA,123519.00,4807.039,N,01131.000,E,2,08,0.9,545.4,M,46.9,M,,*6A"));
    }
}
