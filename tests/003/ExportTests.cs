// The distance-trip map export through the map management service the plugin registers; KML from a CSV
// export and from an application log.
using System.Globalization;
using System.Xml.Linq;
using DorneBex.Mvvm.Notification;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Gnss.Plugin;
using Xunit;

namespace Embedded.Tests.Gnss;

[Collection(GnssCollection.Name)]
public class ExportTests
{
    /// <summary>
    /// Every element lookup below needs this KML 2.2 namespace, or it finds nothing.
    /// </summary>
    private static readonly XNamespace Kml = "http://www.opengis.net/kml/2.2";

    [Fact]
    public async Task Distance_trip_export_adds_a_total_row_per_distance_interval()
    {
        await using var gnss = await GnssPluginHost.Load();
        var host = gnss.Host;
        await host.CreateAndActivateMap("trips", 2, 1);
        var storage = host.Maps.MapAccess.Storage;
        var plot = new PlotKey(1, 1);
        // Two intervals in plot 1,1: grain-gage weight closed by a distance trip, then by a flush trip.
        (string Trip, string Weight)[] cycles = [("GrainGage", "800"), ("Distance", "700.25"), ("GrainGage", "1"), ("Flush", "2")];
        for (var cycle = 1; cycle <= cycles.Length; cycle++)
        {
            await storage.SaveData(new TraitDataKey("TripType", plot), cycles[cycle - 1].Trip, cycle);
            await storage.SaveData(new TraitDataKey("Weight", plot), cycles[cycle - 1].Weight, cycle);
        }

        // Saved without a cycle, these weights come out as rows with an empty Cycle column.
        await storage.SaveData(new TraitDataKey("Weight", plot), "1503.25");
        await storage.SaveData(new TraitDataKey("Weight", new PlotKey(2, 1)), "5");

        var service = host.GetServices<IMapManagementService>().Single();
        List<SpatialAttribute> attributes =
        [
            MapExporter.Range, MapExporter.Row, new(new Trait("TripType", DataType.String)), new(new Trait("Weight", DataType.Number))
        ];
        Assert.True(await service.CanExport(host.Maps.MapAccess, attributes, "x.csv", false));
        // With only Range and Row there is nothing to export.
        Assert.False(await service.CanExport(host.Maps.MapAccess, attributes.Take(2).ToList(), "x.csv", false));

        var path = Path.Combine(host.RootDirectory, "trips.csv");
        // The export asks whether to include distance data; this answers with that action. It is
        // cleared in finally because the notification center is static and shared by every GNSS
        // test.
        NotificationCenter.Answer = r => r.Actions.FirstOrDefault(a => a.Text == ELBELIA.Gnss.Plugin.Properties.Resources.Include_Distance_Data);
        try
        {
            await service.CreateExporter(host.Maps.MapAccess, SubMapIdentifier.None, attributes, host.LoggerFactory).Export(path);
        }
        finally
        {
            NotificationCenter.Answer = null;
        }

        // Cycle goes after Row; the distance columns are added at the end (empty here).
        var lines = File.ReadAllLines(path);
        Assert.Equal("Range,Row,Cycle,TripType,Weight,TripLatitude,TripLongitude,DistanceFromLastTrip", lines[0]);
        // DT-1 sums 800 + 700.25 = 1500.25 and is formatted with three decimals in the current
        // culture; DT-2, closed by the flush trip, sums 1 + 2.
        var weight = 800.0 + 700.25;
        Assert.Equal(
        [
            $"1,1,DT-1,Distance Total,{weight.ToString("F3", CultureInfo.CurrentCulture)},,,",
            "1,1,DT-2,Distance Total,3.000,,,",
            "1,1,,,1503.25,,,",
            "2,1,,,5,,,",
        ], lines.Skip(1));
    }

    [Fact]
    public void Csv_export_becomes_placemarks_grouped_by_column_prefix()
    {
        var directory = Directory.CreateTempSubdirectory("t003-kml-").FullName;
        try
        {
            var csv = Path.Combine(directory, "plots.csv");
            File.WriteAllLines(csv,
            [
                "Range,Row,Description,Trip Latitude,Trip Longitude,Start Latitude,Start Longitude",
                "2,3,first trip,41.75,-111.81,41.74,-111.82",
                "2,4,no start,41.76,-111.8,,",
                "5,1,bad latitude,95,-111.8,41.7,-111.7",
                "7.0,2.0,decimal range,41.77,-111.79,,",
            ]);
            var kml = Path.Combine(directory, "plots.kml");
            new CsvToKmlExporter(csv).Export(kml);

            var folders = Placemarks(kml);
            // A latitude of 95 drops only that row's trip placemark; empty start columns give no
            // start placemark; "7.0,2.0" is named "7, 2".
            Assert.Equal(["2, 3 @ -111.81,41.75", "2, 4 @ -111.8,41.76", "7, 2 @ -111.79,41.77"], folders["trip "]);
            Assert.Equal(["2, 3 @ -111.82,41.74", "5, 1 @ -111.7,41.7"], folders["start "]);
            // The Description column becomes the placemark's description.
            Assert.Equal("first trip", XDocument.Load(kml).Descendants(Kml + "description").First().Value);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void Log_file_smart_export_places_each_point_at_its_range_and_row()
    {
        var directory = Directory.CreateTempSubdirectory("t003-log-").FullName;
        try
        {
            var log = Path.Combine(directory, "app.log");
            File.WriteAllLines(log,
            [
                "2021-08-05 09:12:40,100 INFO Updating GNSS Attachment with new map info for map North",
                "2021-08-05 09:12:47,729 INFO Loaded AB Line. A: -111.811878, 41.751367 B: -111.811000, 41.752000",
                "2021-08-05 09:13:00,000 INFO Entering plot 2,5",
                "2021-08-05 09:13:01,000 INFO Reached trip point 41.751500, -111.811800",
                "2021-08-05 09:13:05,000 INFO Plot 2,5 data saved",
                "2021-08-05 09:13:06,000 INFO Plot End: 41.751600, -111.811700",
            ]);
            var kml = Path.Combine(directory, "app.kml");
            new LogFileToKmlExporter(log).SmartExport(kml);

            var folders = Placemarks(kml);
            // The trip point takes the plot from the "Entering plot" line before it; the "Plot
            // End" line goes to its own folder at that plot.
            Assert.Equal(["2, 5 @ -111.8118,41.7515"], folders["trip "]);
            Assert.Equal(["2, 5 @ -111.8117,41.7516"], folders["end "]);
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    /// <summary>Placemarks by folder: "name @ lon,lat".</summary>
    private static Dictionary<string, List<string>> Placemarks(string kmlPath) =>
        XDocument.Load(kmlPath).Descendants(Kml + "Folder")
            .Where(f => f.Elements(Kml + "Placemark").Any())
            .ToDictionary(f => f.Element(Kml + "name")!.Value, f => f.Elements(Kml + "Placemark")
                .Select(p => p.Element(Kml + "name")!.Value + " @ " + Coordinates(p.Descendants(Kml + "coordinates").Single().Value))
                .ToList());

    /// <summary>
    /// Keeps the first two fields (longitude, latitude) and reparses them, so "-111.811800" reads
    /// "-111.8118".
    /// </summary>
    private static string Coordinates(string text) =>
        string.Join(",", text.Trim().Split(',').Take(2).Select(v => double.Parse(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)));
}
