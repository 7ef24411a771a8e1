/*
 * Reads and writes field layout KML files in the field layout folder. SaveFieldLayout builds a KML
 * document with a styled polygon placemark for the field boundary, two point placemarks, and
 * extended data holding the JSON of the first AB line and of the plot dimensions. GetFieldCreator
 * reads only those two extended data entries back, finding them by id, and rebuilds a FieldCreator
 * from them. The id constants tie the writer and the reader together.
 */
using System.IO;
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using GARRINIX.Geometry;
using Newtonsoft.Json;
using SharpKml.Base;
using SharpKml.Dom;
using SharpKml.Engine;
using CoordinateCollection = SharpKml.Dom.CoordinateCollection;
using Document = SharpKml.Dom.Document;

namespace ELBELIA.Gnss.Plugin.ViewModels;

public static class FieldLayoutKmlFile
{
    /// <summary>
    /// Looks for the file SaveFieldLayout would write for this name: "North" maps to North.kml in
    /// the field layout folder.
    /// </summary>
    public static bool FieldLayoutExists(string name)
    {
        string filepath = Path.Combine(ReservedGnssSettings.FieldLayoutFolder, name + ".kml");
        return File.Exists(filepath);
    }

    /// <summary>
    /// Element ids written into the KML. ABLineId and PlotDimensionsId are also the keys
    /// GetFieldCreator looks up, so changing them stops earlier files from loading.
    /// </summary>
    public const string FieldId = "field";
    public const string FieldPolygonId = "fieldpolygon";
    public const string ABLineId = "abline";
    public const string PlotDimensionsId = "plotdimensions";
    public const string APointId = "apoint";
    public const string BPointId = "bpoint";
    /// <summary>
    /// Appended to a point id to form its style id: "apoint" becomes "apointstyle", which the
    /// point's style link references with a leading "#".
    /// </summary>
    public const string StyleIdSuffix = "style";

    /// <summary>
    /// Parses the information from a Field Mark KML File. This will return null if the file or its data is missing.
    /// </summary>
    /// <param name="filepath">Filepath to the KML File.</param>
    /// <returns>Null if unsuccessful.</returns>
    public static FieldCreator GetFieldCreator(string filepath)
    {
        if (!File.Exists(filepath))
            return null;
        
        KmlFile file;
        using (var stream = File.OpenRead(filepath))
            file = KmlFile.Load(stream);
        // Only these two entries are read; the polygon and points in the file are ignored. A
        // missing entry, or an object of another type under that id, yields null through the as
        // cast.
        var abLineData = file.FindObject(ABLineId) as Data;
        var plotDimensionsData = file.FindObject(PlotDimensionsId) as Data;
        if (abLineData != null && plotDimensionsData != null)
        {
            // Populate sets properties that are absent from the JSON to their declared default
            // values rather than leaving them at the type default.
            FieldABLine abLine =
                JsonConvert.DeserializeObject<FieldABLine>(abLineData.Value, new JsonSerializerSettings
                {
                    DefaultValueHandling = DefaultValueHandling.Populate
                });
            PlotDimension plotDimensions = JsonConvert.DeserializeObject<PlotDimension>(plotDimensionsData.Value);
            // The map size is always 1 by 1, and the creator holds just the one AB line that the
            // save writes.
            return new FieldCreator(new MapSize(1, 1), plotDimensions, new[] { abLine });
        }

        return null;
    }

    /// <summary>
    /// Saves a Field Creator with A and B Points.
    /// </summary>
    /// <param name="name">File and Field name.</param>
    /// <param name="creator">Field Creator.</param>
    /// <param name="aPoint">A Point.</param>
    /// <param name="bPoint">B Point.</param>
    public static void SaveFieldLayout(string name, FieldCreator creator, Point2D aPoint, Point2D bPoint)
    {
        // The same path as FieldLayoutExists, so a layout with this name is replaced by the delete
        // below.
        string filepath = Path.Combine(ReservedGnssSettings.FieldLayoutFolder, name + ".kml");

        var kmlDocument = new Document();
        kmlDocument.AddStyle(
            new Style
            {
                Id = "fieldstyle",
                Line = new LineStyle { Color = Color32.Parse("FF1B5E20"), Width = 3 },
                Polygon = new PolygonStyle
                {
                    Color = Color32.Parse("7FCCFF90")
                }
            });

        kmlDocument.ExtendedData = new ExtendedData();
        // First() throws for a creator with no AB lines, and only that first line is stored.
        kmlDocument.ExtendedData.AddData(new Data
        {
            Name = "ABLine",
            Id = ABLineId,
            Value = JsonConvert.SerializeObject(creator.FieldABLines.First())
        });
        kmlDocument.ExtendedData.AddData(new Data
        {
            Name = "PlotDimensions",
            Id = PlotDimensionsId,
            Value = JsonConvert.SerializeObject(creator.PlotDimensions)
        });
        // The style link must match the "fieldstyle" id added above. The description carries the
        // first AB line's orientation as text.
        var fieldPlacemark = new Placemark
        {
            StyleUrl = new Uri("#fieldstyle", UriKind.Relative),
            Name = name,
            Id = FieldId,
            Description = new Description { Text = creator.FieldABLines.First().Orientation.ToString() }
        };
        kmlDocument.AddFeature(fieldPlacemark);
        var polygon = new Polygon
        {
            Id = FieldPolygonId
        };
        fieldPlacemark.Geometry = polygon;

        // Only the first ring of the field bounds becomes the outer boundary. Each point goes into
        // the vector as (Y, X), so Y fills the latitude slot and X the longitude slot.
        var outerRing = new LinearRing { Coordinates = new CoordinateCollection() };
        foreach (Point2D point in creator.FieldBounds.Rings[0])
            outerRing.Coordinates.Add(new SharpKml.Base.Vector(point.Y, point.X));
        polygon.OuterBoundary = new OuterBoundary { LinearRing = outerRing };

        // Each call adds its own style and placemark. The last argument picks the icon colour
        // segment of the icon path.
        AddPoint2D(aPoint, kmlDocument, APointId, "A Point", "grn");
        AddPoint2D(bPoint, kmlDocument, BPointId, "B Point", "red");

        // File.OpenWrite does not truncate an existing file. Deleting it first keeps a shorter new
        // document from leaving the old file's tail behind.
        if (File.Exists(filepath))
            File.Delete(filepath);
        using (FileStream stream = File.OpenWrite(filepath))
        {
            KmlFile file = KmlFile.Create(kmlDocument, true);
            file.Save(stream);
        }
    }

    
    /// <summary>
    /// Adds an icon style with id idName plus StyleIdSuffix, then a placemark with id idName that
    /// links to that style. The position is written as (Y, X), the same order as the field polygon.
    /// </summary>
    private static void AddPoint2D(Point2D position, Document kmlDocument, string idName, string name, string color)
    {
        kmlDocument.AddStyle(
            new Style
            {
                Id = idName + StyleIdSuffix,
                Icon = new IconStyle
                {
                    Icon = new IconStyle.IconLink(
                        new Uri($"http://maps.google.com/mapfiles/kml/paddle/{color}-{"blank"}.png")),
                    Scale = 0.8
                },
                Label = new LabelStyle
                {
                    Scale = 0.65
                }
            });

        var point = new Placemark
        {
            StyleUrl = new Uri("#" + idName + StyleIdSuffix, UriKind.Relative),
            Name = name,
            Id = idName,
            Geometry = new SharpKml.Dom.Point
            {
                Coordinate = new SharpKml.Base.Vector(position.Y, position.X)
            }
        };
        kmlDocument.AddFeature(point);
    }
}
