/*
 * Reads a text log line by line, pulls coordinate pairs and timestamps out with regular
 * expressions, and hands the result to CsvToKmlExporter as a CSV payload. SimpleExport writes one
 * row per coordinate pair it finds. SmartExport instead tracks the current and previous plot from
 * "Entering plot" and "Plot … data saved" lines, and takes a map name from GetGrouping. ParseLine
 * then files each coordinate into a dictionary of column values keyed by (plot, map). Coordinates
 * seen before any plot wait in a sentinel bucket, TempKey, and move into the next plot bucket
 * created; _foundMapGroup and _tempKey persist across calls on one instance.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using ELBELIA.Alta.Map;
using DorneBex.Core.Csv;

namespace ELBELIA.Gnss.Plugin;

#region LogFileToKmlExporter

public class LogFileToKmlExporter
{
    #region Constants

    /// <summary>
    /// Column names of the CSV handed to CsvToKmlExporter; SmartExport writes only the columns it
    /// lists, and the switch in SimpleExport matches on these same values.
    /// </summary>
    private const string APointLatHeader = @"A Point Latitude";

    private const string APointLngHeader = @"A Point Longitude";

    private const string BPointLatHeader = @"B Point Latitude";

    private const string BPointLngHeader = @"B Point Longitude";

    private const string DateHeader = @"Date";

    private const string DescriptionHeader = @"Description";

    private const string DiagnosticLatHeader = @"Diagnostic Latitude";

    private const string DiagnosticLngHeader = @"Diagnostic Longitude";

    private const string EndLatHeader = @"End Latitude";

    private const string EndLngHeader = @"End Longitude";

    private const string LatitudeHeader = @"Latitude";

    private const string LongitudeHeader = @"Longitude";

    private const string NameHeader = @"Name";

    private const string OtherLatHeader = @"Other Latitude";

    private const string OtherLngHeader = @"Other Longitude";

    private const string RangeHeader = @"Range";

    private const string RowHeader = @"Row";

    private const string StartLatitudeHeader = @"Start Latitude";

    private const string StartLngHeader = @"Start Longtiude";

    private const string TimeHeader = @"Time";

    private const string TripLatitudeHeader = @"Trip Latitude";

    private const string TripLongitudeHeader = @"Trip Longitude";

    #endregion

    #region Fields

    /// <summary>
    /// Path of the log to read; each export call opens it and reads it from the start.
    /// </summary>
    private readonly string _logFilepath;

    /// <summary>
    /// Set when GetGrouping takes a map name from a "for map" line; nothing in this class sets it
    /// back to false, so a reused instance keeps it set for later exports.
    /// </summary>
    private bool _foundMapGroup;

    private Tuple<PlotKey, string> _tempKey;

    /// <summary>
    /// Matches a decimal number, one mandatory character of any kind, a comma and a space, then a
    /// second decimal number. Both numbers need a fractional part. Because of the mandatory
    /// character, "1.5, 2.5" does not match, while "1.25, 2.5" and "1.5°, 2.5" do.
    /// </summary>
    private readonly Regex _pattern = new Regex(@"[-+]?([0-9]*\d(\.\d+))(?:.), [-+]?([0-9]*\d(\.\d+))");

    /// <summary>
    /// Same layout as _pattern, but with a single space after the one-character gap instead of a
    /// comma and a space.
    /// </summary>
    private readonly Regex _pattern2 = new Regex(@"[-+]?([0-9]*\d(\.\d+))(?:.) [-+]?([0-9]*\d(\.\d+))");

    #endregion

    #region Constructor

    public LogFileToKmlExporter(string logfilepath)
    {
        _logFilepath = logfilepath;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Sentinel key, plot (-1, -1) with an empty map name, that holds values seen before a plot is
    /// known. Caching one instance means every lookup of the sentinel in ParseLine uses the same
    /// key object.
    /// </summary>
    protected Tuple<PlotKey, string> TempKey => _tempKey ??= new Tuple<PlotKey, string>(new PlotKey(-1, -1), string.Empty);

    #endregion

    #region Support Methods

    /// <summary>
    /// Returns the matched pair as (first number, second number) strings, or null when neither
    /// layout matches. The first number keeps only digits, '-' and '.', so a gap character such as
    /// a degree sign is dropped; the second is only trimmed. Example: for "45.123456, -93.5" the
    /// regex backtracks so the any-character slot takes the final "6", but splitting on the comma
    /// still gives "45.123456" and "-93.5".
    /// </summary>
    private static Tuple<string, string> ParsePosition(Regex pattern, string line)
    {
        if (pattern.IsMatch(line))
        {
            Match m = pattern.Match(line);
            string value = m.Value;
            string[] items = value.Split(',');
            string lat = items[0].Where(ch => char.IsDigit(ch) || ch == '-' || ch == '.').Aggregate(string.Empty, (current, ch) => current + ch);

            return new Tuple<string, string>(lat.Trim(), items[1].Trim());
        }

        // Fallback for the "number, gap character, space, number" layout; the matched text is
        // split on the space instead of the comma.
        pattern = new Regex(@"[-+]?([0-9]*\d(\.\d+))(?:.) [-+]?([0-9]*\d(\.\d+))");

        if (pattern.IsMatch(line))
        {
            var m = pattern.Match(line);
            string value = m.Value.Trim();
            string[] items = value.Split(' ');
            string lat = items[0].Where(ch => char.IsDigit(ch) || ch == '-' || ch == '.').Aggregate(string.Empty, (current, ch) => current + ch);

            return new Tuple<string, string>(lat.Trim(), items[1].Trim());
        }

        return null;
    }

    #endregion

    #region Export Methods

    /// <summary>
    /// Writes one CSV row per coordinate pair, with Range and Row fixed at "0" and Name built from
    /// the line counter and the parsed timestamp. A line holding several pairs yields several rows
    /// that share that line's date.
    /// </summary>
    public void SimpleExport(string exportPath)
    {
        // range and row are 0 for all entries

        string[] headers =
        [
            DateHeader, TimeHeader, NameHeader, DescriptionHeader, LatitudeHeader, LongitudeHeader, RangeHeader, RowHeader
        ];

        var csv = new CsvPayload(headers);

        using (var fileStream = File.OpenRead(_logFilepath))
        using (var reader = new StreamReader(fileStream))
        {
            // Counts every line read, blank ones included, so the number in Name matches the
            // line's position in the file.
            int count = 0;

            while (!reader.EndOfStream)
            {
                count++;

                string? line = reader.ReadLine();

                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var dateTime = ParseDateTime(line);

                while (_pattern.IsMatch(line))
                {
                    Tuple<string, string> pair = ParsePosition(_pattern, line);

                    // Lines containing both "AB" and "A:" have their two numbers swapped, the same
                    // reversed order that SmartExport applies to AB line points.
                    if (line.Contains("AB") && line.Contains("A:"))
                    {
                        pair = new Tuple<string, string>(pair.Item2, pair.Item1);
                    }

                    var data = new List<string>();

                    foreach (string header in headers)
                    {
                        switch (header)
                        {
                            case DateHeader:
                                data.Add(dateTime.HasValue ? dateTime.Value.ToShortDateString() : string.Empty);
                                break;

                            case TimeHeader:
                                data.Add(dateTime.HasValue ? dateTime.Value.ToLongTimeString() : string.Empty);
                                break;

                            case NameHeader:
                                // Name is the 1-based line number followed by the timestamp; when
                                // no timestamp parses, it is just "count - ".
                                data.Add($"{count} - {dateTime}");
                                break;

                            case DescriptionHeader:
                                // Description is the text after the last " - ", or else the whole
                                // line. For later pairs on the same line it is taken from the
                                // already shortened line.
                                data.Add(line.Contains(" - ") ? line.Split(new[] { " - " }, StringSplitOptions.RemoveEmptyEntries).Last().Trim() : line);
                                break;

                            case LatitudeHeader:
                                data.Add(pair.Item1);
                                break;

                            case LongitudeHeader:
                                data.Add(pair.Item2);
                                break;

                            case RangeHeader:
                            case RowHeader:
                                data.Add(@"0");
                                break;

                            default:
                                data.Add(string.Empty);
                                break;
                        }
                    }

                    csv.AddData(data);

                    // Drops everything up to the end of the second number so the while condition
                    // looks for the next pair in the rest of the line. Example: "1.25, 2.5 then
                    // 3.25, 4.5" continues as " then 3.25, 4.5".
                    int last = line.IndexOf(pair.Item2, StringComparison.Ordinal);

                    if (last >= 0)
                    {
                        line = line.Substring(last + pair.Item2.Length);
                    }
                    else
                    {
                        line = line.Replace(pair.Item1, string.Empty);
                        line = line.Replace(pair.Item2, string.Empty);
                    }
                }
            }
        }

        var exporter = new CsvToKmlExporter(exportPath);
        exporter.Export(exportPath, csv);
    }

    /// <summary>
    /// Builds one row per (plot, map) bucket instead of one per pair. The start, end, trip,
    /// diagnostic and AB line coordinates for a plot therefore land in the columns of a single row.
    /// </summary>
    public void SmartExport(string exportPath)
    {
        string[] headers =
        [
            DateHeader,
            TimeHeader,
            NameHeader,
            DescriptionHeader,
            RangeHeader,
            RowHeader,
            TripLatitudeHeader,
            TripLongitudeHeader,
            StartLatitudeHeader,
            StartLngHeader,
            EndLatHeader,
            EndLngHeader,
            OtherLatHeader,
            OtherLngHeader,
            DiagnosticLatHeader,
            DiagnosticLngHeader,
            APointLatHeader,
            APointLngHeader,
            BPointLatHeader,
            BPointLngHeader
        ];

        var data = new Dictionary<Tuple<PlotKey, string>, Dictionary<string, string>>();

        using (var fileStream = File.OpenRead(_logFilepath))
        using (var reader = new StreamReader(fileStream))
        {
            int count = 0;
            PlotKey currentPlot = null;
            PlotKey previousPlot = null;
            string currentMap = null;

            while (!reader.EndOfStream)
            {
                count++;
                string? line = reader.ReadLine();

                // "Entering plot" makes that plot current and moves a different earlier current
                // plot to previous; "Plot … data saved" only sets previous and leaves current as
                // it is.
                if (TryParsePlot(line, out var plotInfo, out bool isCurrent))
                {
                    if (isCurrent)
                    {
                        if (currentPlot != null
                            && plotInfo != currentPlot)
                        {
                            previousPlot = currentPlot;
                        }

                        currentPlot = plotInfo;
                    }
                    else
                    {
                        previousPlot = plotInfo;
                    }
                }

                // GetGrouping runs for every line, null ones included, and returns the map name
                // for this line and the lines that follow.
                currentMap = GetGrouping(line, currentMap);

                // A new start clears the current and previous plot so that
                // the following entries don't inherit the old plot's row/range data.
                if (line != null
                    && line.Contains("Start button clicked"))
                {
                    currentPlot = null;
                    previousPlot = null;
                }

                // ParseLine runs after the plot and map updates, so a line that names a plot or
                // map is filed under that new plot or map.
                ParseLine(line, data, currentPlot, previousPlot, currentMap);
            }
        }

        var rows = new List<List<string>>();

        // The TempKey bucket is written too, so leftover or empty sentinel data becomes a row; any
        // column a bucket lacks is left empty.
        foreach (var kvp in data.Values)
        {
            var rowVals = new List<string>();
            rows.Add(rowVals);

            foreach (string header in headers)
            {
                rowVals.Add(kvp.ContainsKey(header) ? kvp[header] : string.Empty);
            }
        }

        var exporter = new CsvToKmlExporter(exportPath);
        exporter.Export(exportPath, new CsvPayload(headers, rows));
    }

    #endregion

    #region Helper Methods

    #region AddData

    /// <summary>
    /// Writes the parsed pair into the two given columns, swapped when isReversed, and stamps Time
    /// and Date from dateTime. TryAdd keeps the first value for each column, so a bucket keeps only
    /// the earliest line of each kind and the first timestamp that reached it.
    /// </summary>
    private void AddData(string line, Dictionary<string, string> data, DateTime? dateTime, string latitudeHeader, string longitudeHeader, bool isReversed = false)
    {
        Tuple<string, string> pair = ParsePosition(_pattern, line);

        if (isReversed)
        {
            data.TryAdd(latitudeHeader, pair.Item2);
            data.TryAdd(longitudeHeader, pair.Item1);
        }
        else
        {
            data.TryAdd(latitudeHeader, pair.Item1);
            data.TryAdd(longitudeHeader, pair.Item2);
        }

        if (dateTime != null)
        {
            data.TryAdd(TimeHeader, dateTime.Value.ToShortTimeString());
            data.TryAdd(DateHeader, dateTime.Value.ToShortDateString());
        }
    }

    #endregion

    #region GetGrouping

    // We're running into is that we don't want to use a map name if there isn't
    // a plot that hasn't started for it yet.
    private string GetGrouping(string? line, string currentMap)
    {
        // Returns the map name that applies from this line on. That is the text after the last
        // "new map info for map " or " for map ", or null when planting starts before any map name
        // was seen. With no map set, a "First trip point " line supplies the text before "INFO".
        // Any other line leaves currentMap unchanged.
        if (string.IsNullOrEmpty(line))
        {
            // We don't clear out the previous plot grouping.
            return currentMap;
        }

        // User opens DC app and Loads a map. This should not be grouped yet because the map might still not be applied.
        if (line.Contains(@"new map info for map "))
        {
            // Everything after the last marker becomes the map name, so any trailing text on the
            // line is part of it.
            currentMap = line.Split(new string[] { "new map info for map " }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();

            if (!string.IsNullOrWhiteSpace(currentMap))
            {
                _foundMapGroup = true;
                return currentMap;
            }
        }

        // User starts seeding and/or begins reaching plots
        if (line.Contains(@" for map "))
        {
            currentMap = line.Split(new string[] { " for map " }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();

            if (!string.IsNullOrWhiteSpace(currentMap))
            {
                _foundMapGroup = true;
                return currentMap;
            }
        }

        // User starts Planting
        if (line.Contains(@"Planting started") &&
            !_foundMapGroup)
        {
            // The caller stores this return value, so a planting start before any map name clears
            // the grouping.
            return null;
        }

        // new log format. we're past the first time planting started.
        // set it first, and forget sorting until we reach it again
        if (string.IsNullOrEmpty(currentMap)
            && line.Contains("First trip point "))
        {
            // The group becomes the text before the first "INFO", such as the timestamp part of
            // the newer layout shown in ParseDateTime, until a "for map" line replaces it.
            currentMap = line.Split(new string[] { "INFO" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        }

        return currentMap;
    }

    #endregion

    #region ParseDateTime

    /// <summary>
    /// Builds a "date time" string from the first two space-separated tokens, dropping any
    /// ",milliseconds" suffix from the second, and converts it using the current culture. Returns
    /// null for lines shorter than 10 characters, lines not starting with a digit, or text
    /// Convert.ToDateTime rejects; a rejection's message goes to Trace. Example: tokens
    /// "&lt;date&gt;" and "09:12:47,729" give "&lt;date&gt; 09:12:47".
    /// </summary>
    private DateTime? ParseDateTime(string? line)
    {
        if (line == null || line.Length < 10)
        {
            return null;
        }

        // Older logs use this:
        //     2021-08-05 09:12:47,729 INFO UI main window loaded successfully.

        // newer logs may be:
        //     2021-08-20 11:15:16.4030726Z UTC -06:00 INFO OS=Windows 11

        var items = line.Split(' ');

        if (items.Length < 2)
        {
            return null;
        }
        
        string combined = items[0] + " " + items[1].Split(',')[0];

        if (!char.IsDigit(combined[0]))
        {
            return null;
        }

        try
        {
            return Convert.ToDateTime(combined);
        }
        catch (Exception e)
        {
            Trace.Write(e.Message);
            return null;
        }
    }

    #endregion

    #region ParseLine

    /// <summary>
    /// Picks the bucket for this line and fills columns by line kind. A line seen with no plot
    /// writes into the TempKey bucket. The first time a given (plot, map) key appears, the
    /// sentinel's values are copied into the new bucket and the sentinel is cleared, so coordinates
    /// logged before a plot starts belong to that plot.
    /// </summary>
    private void ParseLine(string line, Dictionary<Tuple<PlotKey, string>, Dictionary<string, string>> data, PlotKey? currentPlot, PlotKey? previousPlot, string currentGroup)
    {
        if (string.IsNullOrEmpty(line))
        {
            return;
        }

        if (!data.ContainsKey(TempKey))
        {
            data.Add(TempKey, new Dictionary<string, string>());
        }

        var plot = data[TempKey];

        // When no plot has been entered since the last start but one has been saved, lines go to
        // that saved plot.
        if (currentPlot == null
            && previousPlot != null)
        {
            currentPlot = previousPlot;
        }

        if (currentPlot != null)
        {
            var key = new Tuple<PlotKey, string>(currentPlot, currentGroup);

            if (!data.ContainsKey(key))
            {
                var newPlot = new Dictionary<string, string>();
                data.Add(key, newPlot);

                foreach (var kvp in plot)
                {
                    newPlot.Add(kvp.Key, kvp.Value);
                }

                plot.Clear();
            }

            plot = data[key];

            // TryAdd sets Range, Row and the map name only for the first line that reaches a
            // bucket.
            plot.TryAdd(RangeHeader, currentPlot.Range.ToString());
            plot.TryAdd(RowHeader, currentPlot.Row.ToString());
            plot.TryAdd(DescriptionHeader, currentGroup);
        }

        var dateTime = ParseDateTime(line);

        // Each line is handled as at most one kind, checked in this order.
        if (line.Contains(@"Reached trip point"))
        {
            AddData(line, plot, dateTime, TripLatitudeHeader, TripLongitudeHeader);
        }
        else if (line.Contains(@"Alley end:"))
        {
            AddData(line, plot, dateTime, StartLatitudeHeader, StartLngHeader);
        }
        else if (line.Contains(@"Plot End: "))
        {
            // Plot end coordinates belong to the plot being left. They go to the previous plot's
            // bucket when it exists, and otherwise to the sentinel, from which they move to the
            // next new bucket.
            var key = new Tuple<PlotKey, string>(previousPlot, currentGroup);

            if (previousPlot != null
                && data.ContainsKey(key))
            {
                plot = data[key];
            }
            else
            {
                plot = data[TempKey];
            }

            AddData(line, plot, dateTime, EndLatHeader, EndLngHeader);
        }
        else if (line.Contains(@"Loaded AB Line. A: "))
        {
            const string ab = "AB Line";

            // AB line points for a map all go into one fixed bucket, plot (1, 1), described as "AB
            // Line".
            var group = new Tuple<PlotKey, string>(new PlotKey(1, 1), currentGroup);

            if (!data.ContainsKey(group))
            {
                plot = new Dictionary<string, string>
                {
                    { DescriptionHeader, ab }
                };

                data.Add(group, plot);
            }

            plot = data[group];

            // For "… Loaded AB Line. A: <first pair> B: <second pair>" this yields the two pair
            // texts. Each is parsed by ParsePosition and stored with its numbers swapped.
            string ends = line.Split(new string[] { "Loaded AB Line. A: " }, StringSplitOptions.RemoveEmptyEntries).Last();
            var split = ends.Split(new string[] { " B: " }, StringSplitOptions.RemoveEmptyEntries);

            AddData(split[0], plot, dateTime, APointLatHeader, APointLngHeader, true);
            AddData(split[1], plot, dateTime, BPointLatHeader, BPointLngHeader, true);
        }
        else if (_pattern.IsMatch(line)
                 && line.Contains(@"Diagnostics.csv"))
        {
            // Diagnostic coordinates need both a pair in the comma layout and the text
            // "Diagnostics.csv" on the line.
            AddData(line, plot, dateTime, DiagnosticLatHeader, DiagnosticLngHeader);
        }
    }

    /// <summary>
    /// Reads the first two comma-separated integers; Convert.ToInt32 throws on text that is not a
    /// number.
    /// </summary>
    private PlotKey ToPlotKey(string plotstring)
    {
        string[] items = plotstring.Split(',');

        return new PlotKey(Convert.ToInt32(items[0]), Convert.ToInt32(items[1]));
    }

    /// <summary>
    /// Returns true with the plot and whether it is now the current one, or false with null for any
    /// other line. Example: "Plot 3,7 data saved" leaves "3,7 data saved" after the last "Plot ",
    /// which is cut before " data saved" to "3,7", giving PlotKey(3, 7) with isCurrent false.
    /// </summary>
    private bool TryParsePlot(string? line, out PlotKey plotInfo, out bool isCurrent)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            plotInfo = null;
            isCurrent = false;

            return false;
        }

        // match to "Entering plot 1,4"
        // isCurrent is true, so we know that found plot is the one we're in

        if (line.Contains(@"Entering plot "))
        {
            isCurrent = true;
            string parse = line.Split(new string[] { "Entering plot " }, StringSplitOptions.RemoveEmptyEntries).Last();

            // For "Entering plot 1,4" the text after the marker is "1,4", giving PlotKey(1, 4);
            // anything other than spaces after the second number makes Convert.ToInt32 throw.
            string[] items = parse.Split(',');

            plotInfo = new PlotKey(Convert.ToInt32(items[0]), Convert.ToInt32(items[1]));
            return true;
        }

        // match to "Plot 1,4 data saved"
        // isCurrent is false, so we know the plot was complete

        if (line.Contains(@"Plot ") && line.Contains(@" data saved"))
        {
            isCurrent = false;

            string parse = line.Split(new string[] { "Plot " }, StringSplitOptions.RemoveEmptyEntries).Last().Trim().Split(new string[] { " data saved" }, StringSplitOptions.RemoveEmptyEntries).First().Trim();

            plotInfo = ToPlotKey(parse);

            return true;
        }

        // neither; failure to find
        plotInfo = null;
        isCurrent = false;

        return false;
    }

    #endregion

    #endregion
}

#endregion
