/*
 * Turns a CSV of plot positions and coordinate columns into a KML file of grouped, styled
 * placemarks. Export reads the CSV with CsvImporter, or takes a ready payload, and then hands the
 * rows to GatherData. GatherData walks the rows and swaps in a new header whenever IsHeader
 * recognises one. For each data row it collects Range, Row, Description and latitude/longitude
 * columns into per-name coordinate pairs. AddDataToKml turns each name group into a styled folder
 * of timestamped placemarks, and ExportKml writes the result, replacing any existing file.
 */
using DorneBex.Core.Csv;
using ELBELIA.Alta.Map;
using GARRINIX.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ELBELIA.Gnss.Plugin.Properties;
using SharpKml.Dom;
using SharpKml.Engine;

namespace ELBELIA.Gnss.Plugin
{
    public class CsvToKmlExporter
    {
        /// <summary>
        /// Only the Export(string) overload reads this path; the overload that takes a payload
        /// ignores it.
        /// </summary>
        private readonly string _csvFilepath;

        public CsvToKmlExporter(string csvFilepath)
        {
            _csvFilepath = csvFilepath;
        }

        /// <summary>
        /// Each dictionary key becomes one folder, or a shared folder for end-point groups, and
        /// each tuple in its list becomes one placemark. A colour and icon are chosen from the
        /// group's name text, and folders are reused by name through createdFolders.
        /// </summary>
        private static void AddDataToKml(Dictionary<string, List<Tuple<PlotPosition, Point2D, string>>> data, Container kmlFolder)
        {
            var createdFolders = new Dictionary<string, Folder>();
            foreach (var pointData in data)
            {
                Folder placemarkFolder;
                //set color values closer to what is in the device, as default colors are gaudy
                string color;
                string placemarkIcon;
                var potentialPlacemarkName = pointData.Key.ToLower();
                // if the first point in the list is at 0,0 and also have descriptions, that means they are being added to their own folder 
                // which will show the floating end point on a websaver map.
                // we append the icon to the folder in this case to indicate as such.
                var isEndPoint = false;
                // A first point at position (0,0) marks an end-point group. Its first description
                // then drives the colour and icon choice in place of the key. That replacement
                // text is not lower-cased, so the checks below that lack ToLower match it
                // case-sensitively.
                if (pointData.Value.Count > 0 && pointData.Value.First().Item1 == new PlotPosition(0, 0))
                {
                    potentialPlacemarkName = pointData.Value.First().Item3;
                    isEndPoint = true;
                }

                // The first matching test wins, so the order decides the colour: "trip end" is
                // yellow because "trip" is tested first, and "alley end" is green because it is
                // tested before the plain "end" case.
                if (potentialPlacemarkName.ToLower().Contains("trip"))
                {
                    color = "ylw";
                }
                else if (potentialPlacemarkName.Contains("start") || potentialPlacemarkName.ToLower().Contains("plot start") ||
                         potentialPlacemarkName.ToLower().Contains("alley end"))
                {
                    color = "grn";
                }
                else if (potentialPlacemarkName.ToLower().Contains("end"))
                {
                    color = "blu";
                }
                else if (potentialPlacemarkName.Contains("projected"))
                {
                    color = "purple";
                }
                else if (potentialPlacemarkName.Contains("A: ") || potentialPlacemarkName.Contains("B: ") || potentialPlacemarkName.ToLower().Contains("ab "))
                {
                    color = "red";
                }
                else
                {
                    color = "wht";
                }

                // Any name containing "offset" gets the diamond paddle icon; every other name gets
                // the blank one.
                placemarkIcon = potentialPlacemarkName.ToLower().Contains("offset") ? "diamond" : "blank";

                var folderName = pointData.Key;
                if (isEndPoint)
                {
                    // End-point groups are filed by style rather than by key. For example, colour
                    // "grn" with icon "blank" gives folder "grnblank", so every end-point group
                    // with that style lands in one folder.
                    folderName = color + placemarkIcon;
                }

                // A new folder gets a style id from the current folder count: the first folder
                // gets placemarkStyle0, the second placemarkStyle1, and so on. Because the count
                // grows with each Add below, the ids stay distinct.
                if (!createdFolders.ContainsKey(folderName))
                {
                    placemarkFolder = new Folder
                    {
                        Name = folderName
                    };

                    // Every folder defines its own style with an id unique in the document.
                    // Placemarks refer to their folder's style by a relative URL.
                    placemarkFolder.AddStyle(new Style
                    {
                        Id = "placemarkStyle" + createdFolders.Count,
                        Icon = new IconStyle
                        {
                            Icon = new IconStyle.IconLink(new Uri($"http://maps.google.com/mapfiles/kml/paddle/{color}-{placemarkIcon}.png")),
                            Scale = 0.7
                        },
                        Label = new LabelStyle
                        {
                            Scale = 0.55
                        }
                    });
                    kmlFolder.AddFeature(placemarkFolder);
                    // Registering the folder by name is what makes later groups with the same
                    // folder name reuse it instead of creating a duplicate.
                    createdFolders.Add(folderName, placemarkFolder);
                }
                else
                {
                    placemarkFolder = createdFolders[folderName];
                }

                foreach (var point in pointData.Value)
                {
                    // A positive Range gives a name of "Range, Row", so Range 3, Row 7 becomes "3,
                    // 7". Otherwise the placemark takes the group key as its name.
                    var placemark = new Placemark
                    {
                        Name = point.Item1.Range > 0 ? $"{point.Item1.Range}, {point.Item1.Row}" : pointData.Key,
                        Description = new Description
                        {
                            Text = point.Item3
                        }
                    };

                    // There are two timestamp candidates. The first is the text after the last
                    // hyphen in the group key. The second is the description's first comma field,
                    // joined with its second field by a space when that field is non-empty, which
                    // suits a date column followed by a time column.
                    var datetimeString1 = pointData.Key.Split('-').Last().Trim();
                    var datetimeString2 = point.Item3.Split(',').First().Trim();
                    if (!string.IsNullOrEmpty(point.Item3.Split(',').ElementAtOrDefault(1)))
                    {
                        datetimeString2 = datetimeString2 + " " + point.Item3.Split(',').ElementAtOrDefault(1).Trim();
                    }

                    // The key-derived text is tried first. If neither candidate parses, the
                    // placemark is written without a Time and the failure is only printed to the
                    // console.
                    if (DateTime.TryParse(datetimeString1, out var datetime))
                    {
                        placemark.Time = new SharpKml.Dom.GX.Timestamp { When = datetime };
                    }
                    else if (DateTime.TryParse(datetimeString2, out datetime))
                    {
                        placemark.Time = new SharpKml.Dom.GX.Timestamp { When = datetime };
                    }
                    else
                    {
                        Console.WriteLine(@"Could not parse '{0}' or '{1}' to valid datetime object.", datetimeString1,
                            datetimeString2);
                    }

                    // The style URL points at the one style added to this placemark's folder, in
                    // the form "#placemarkStyleN".
                    placemark.StyleUrl = new Uri("#" + placemarkFolder.Styles.First().Id, UriKind.Relative);
                    placemark.Address = placemark.Name + " " + pointData.Key;
                    // Point2D holds longitude in X and latitude in Y, as built in GatherData.
                    // SharpKml's Vector takes latitude first, so Y is passed before X.
                    placemark.Geometry = new Point
                    {
                        Coordinate = new SharpKml.Base.Vector(point.Item2.Y, point.Item2.X)
                    };

                    placemarkFolder.AddFeature(placemark);
                }
            }
        }

        /// <summary>
        /// The existing file is deleted first because File.OpenWrite does not truncate. Without the
        /// delete, a shorter KML would leave stale bytes from the old file at the end.
        /// </summary>
        private static void ExportKml(string exportPath, Element kmlFolder)
        {
            if (File.Exists(exportPath))
            {
                File.Delete(exportPath);
            }
            using (var fileStream = File.OpenWrite(exportPath))
            {
                var kmlFile = KmlFile.Create(kmlFolder, true);
                kmlFile.Save(fileStream);
            }
        }

        /// <summary>
        /// All rows from every header section feed one dictionary, which is converted only after
        /// the last row. Groups with the same name in different sections therefore end up in the
        /// same list.
        /// </summary>
        private static void GatherData(Folder kmlFolder, CsvPayload csvPayload)
        {
            IList<string> currentHeader = csvPayload.Header.ToList();
            var data = new Dictionary<string, List<Tuple<PlotPosition, Point2D, string>>>();
            foreach (var line in csvPayload.Data)
            {
                //when there is a new header, we need to update it and not process the data
                if (IsHeader(line))
                {
                    // A header row found inside the data replaces the column names for the rows
                    // that follow, and the header row itself is not stored as a point.
                    currentHeader = line;
                }
                else
                {
                    GatherData(currentHeader, line, data);
                }
            }

            AddDataToKml(data, kmlFolder);
        }

        /// <summary>
        /// Reads one row against the current header. It stops at the end of a short row, skips
        /// blank cells, and skips non-numeric cells unless the column is the description column.
        /// Lat/long cells accumulate into descriptionData, keyed by placemark name.
        /// </summary>
        private static void GatherData(IList<string> currentHeader, IList<string> line,
            Dictionary<string, List<Tuple<PlotPosition, Point2D, string>>> data)
        {
            PlotPosition position = null;
            int? range = null;
            int? row = null;
            var descriptionData = new Dictionary<string, Tuple<double?, double?>>();
            string description = null;
            for (var identifier = 0; identifier < currentHeader.Count; identifier++)
            {
                var currentColumn = currentHeader[identifier];
                if(identifier > line.Count - 1) break;
                if (string.IsNullOrWhiteSpace(line[identifier])) continue;
                if (currentColumn != Resources.Description && !double.TryParse(line[identifier], out _)) continue;

                switch (currentColumn)
                {
                    case "Range":
                        // Range and Row are parsed as double and converted with Convert.ToInt32,
                        // which rounds to the nearest integer with halves going to the even value.
                        // For example, "4.0" gives 4 and "2.5" gives 2.
                        range = Convert.ToInt32(double.Parse(line[identifier]));
                        continue;
                    case "Row":
                        row = Convert.ToInt32(double.Parse(line[identifier]));
                        continue;
                    case "Description":
                        description = CsvExporter.GetCleanCsvField(line[identifier]);
                        continue;
                }

                // Every numeric column not handled by the switch is offered to GatherPositionData,
                // which ignores columns whose names contain neither lat, long nor lng.
                GatherPositionData(line[identifier], currentColumn, descriptionData, line, currentHeader);
            }

            // A row without both Range and Row produces no points at all, whatever coordinates it
            // holds.
            if (range.HasValue && row.HasValue)
            {
                position = new PlotPosition(range.Value, row.Value);
            }

            if (position != null)
            {
                foreach (var descriptionDatum in descriptionData)
                {
                    // However! If we are missing one type of value, we should not save the point at all.
                    Tuple<PlotPosition, Point2D, string> tuple;
                    // A name that got only a latitude, or only a longitude, is dropped. Each
                    // complete pair becomes a point that shares the row's position and text. That
                    // text is the cleaned description, or the whole row re-delimited when there is
                    // no description.
                    if (descriptionDatum.Value.Item1.HasValue)
                    {
                        if (descriptionDatum.Value.Item2.HasValue)
                        {
                            tuple = new Tuple<PlotPosition, Point2D, string>(position,
                                new Point2D((double)descriptionDatum.Value.Item2, (double)descriptionDatum.Value.Item1),
                                description ?? CsvExporter.GetDelimitedCsvRow(line));
                            if (data.ContainsKey(descriptionDatum.Key))
                            {
                                data[descriptionDatum.Key].Add(tuple);
                            }
                            else
                            {
                                data.Add(descriptionDatum.Key,
                                    new List<Tuple<PlotPosition, Point2D, string>> { tuple });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores one coordinate cell under a placemark name taken from the column name, merging it
        /// with the other half of the pair if that half was stored earlier in the row. Any parse
        /// failure is only traced, and the cell is skipped.
        /// </summary>
        private static void GatherPositionData(string lineValue, string header,
            Dictionary<string, Tuple<double?, double?>> positionData, IList<string> line, IList<string> currentHeader)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(lineValue))
                {
                    return;
                }

                if (string.IsNullOrEmpty(header))
                {
                    return;
                }

                if (header.ToLower().Contains("lat"))
                {
                    // The name is the lower-cased text before "lat". For example, "Trip Latitude"
                    // gives "trip ", and "TripLatitude" gives "trip". A bare "lat" column leaves
                    // no text, so it falls back to "Plot".
                    var placemark = header.ToLower().Split(new[] {"lat"}, StringSplitOptions.RemoveEmptyEntries)
                                          .FirstOrDefault() ?? "Plot";
                    // A plain "Latitude" column splits to just "itude". In that case the row's
                    // Name cell supplies the key, if that column exists and the row reaches it;
                    // otherwise the key stays "itude".
                    if (placemark == "itude")
                    {
                        int nameIndex = currentHeader.IndexOf("Name");
                        if (nameIndex >= 0 && nameIndex < line.Count)
                        {
                            placemark = line[nameIndex];
                        }
                    }

                    double? latitude = Convert.ToDouble(lineValue);
                    // Latitudes outside -90..90 are discarded before storing. A header containing
                    // both "lat" and "long" is always handled by this branch, because it is
                    // checked first.
                    if (latitude is < -90.0 or > 90.0)
                    {
                        return;
                    }
                    if (positionData.ContainsKey(placemark))
                    {
                        positionData[placemark] = new Tuple<double?, double?>(latitude, positionData[placemark].Item2);
                    }
                    else
                    {
                        positionData.Add(placemark, new Tuple<double?, double?>(latitude, null));
                    }
                }
                else if (header.ToLower().Contains("long") || header.ToLower().Contains("lng"))
                {
                    // "long" takes precedence over "lng" when choosing the split text. Naming then
                    // follows the same rules as latitude, so "TripLongitude" also maps to "trip"
                    // and pairs with "TripLatitude".
                    var splitter = header.ToLower().Contains("long") ? "long" : "lng";
                     var placemark = header.ToLower().Split(new[] {splitter}, StringSplitOptions.RemoveEmptyEntries)
                                  .FirstOrDefault() ?? "Plot";
                    if (placemark == "itude")
                    {
                        int nameIndex = currentHeader.IndexOf("Name");
                        if (nameIndex >= 0 && nameIndex < line.Count)
                        {
                            placemark = line[nameIndex];
                        }
                    }
                    double? longitude = Convert.ToDouble(lineValue);
                    // Longitudes outside -180..180 are discarded, so the name keeps a missing
                    // longitude and is later dropped unless another column fills it.
                    if (longitude is < -180.0 or > 180.0)
                    {
                        return;
                    }
                    if (positionData.ContainsKey(placemark))
                    {
                        positionData[placemark] = new Tuple<double?, double?>(positionData[placemark].Item1, longitude);
                    }
                    else
                    {
                        positionData.Add(placemark, new Tuple<double?, double?>(null, longitude));
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// A row counts as a new header when its first cell is exactly "Date", or when it contains
        /// both a "Range" cell and a "Row" cell. Null or empty rows are treated as data.
        /// </summary>
        private static bool IsHeader(IList<string> line)
        {
            //is a header if:
            // if the current line is empty, it is not a header
            if (line == null) return false;
            if (line.Count == 0) return false;

            // the first value (date) is a header
            if (line[0] == "Date") return true;

            // if it has range & row, it is a header
            if (line.Contains("Range") && line.Contains("Row")) return true;

            return false;
        }

        /// <summary>
        /// If the importer yields no extraction, nothing is written and any existing export file is
        /// left untouched.
        /// </summary>
        public void Export(string exportPath)
        {
            var kmlFolder = new Folder();
            using (var fileStream = File.OpenRead(_csvFilepath))
            {
                var streamReader = new StreamReader(fileStream);
                var csvImporter = new CsvImporter(streamReader);
                var extraction = csvImporter.ExtractCsvPayload();
                if (extraction == null)
                {
                    return;
                }

                GatherData(kmlFolder, extraction.CsvPayload);
            }

            ExportKml(exportPath, kmlFolder);
        }
        /// <summary>
        /// Same pipeline as the file overload, but it skips reading the CSV path and uses the given
        /// payload.
        /// </summary>
        public void Export(string exportPath, CsvPayload payload)
        {
            var kmlFolder = new Folder();
            GatherData(kmlFolder, payload);

            ExportKml(exportPath, kmlFolder);
        }
    }
}
