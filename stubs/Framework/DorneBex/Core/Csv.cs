// Stand-in for the maker's CSV helpers (DorneBex.Core.Csv): a header with its rows, a reader that splits
// comma-separated text (quoted fields, doubled quotes, line breaks inside quotes) and the field quoting of the writer.
using System.IO;
using System.Text;

namespace DorneBex.Core.Csv
{
    public class CsvPayload
    {
        private readonly List<IList<string>> _data = new();

        public CsvPayload(IEnumerable<string> header) => Header = header.ToList();

        public CsvPayload(IEnumerable<string> header, IEnumerable<IEnumerable<string>> rows) : this(header)
        {
            foreach (var row in rows)
                AddData(row);
        }

        public IReadOnlyList<string> Header { get; }

        public IReadOnlyList<IList<string>> Data => _data;

        public void AddData(IEnumerable<string> row) => _data.Add(row.ToList());
    }

    public class CsvExtraction
    {
        public CsvExtraction(CsvPayload csvPayload) => CsvPayload = csvPayload;

        public CsvPayload CsvPayload { get; }
    }

    public class CsvImporter
    {
        private readonly TextReader _reader;

        public CsvImporter(TextReader reader) => _reader = reader;

        /// <summary>The first record is the header, the rest the data; null when the text holds no record or is malformed.</summary>
        public CsvExtraction? ExtractCsvPayload()
        {
            var records = new List<List<string>>();
            var record = new List<string>();
            var field = new StringBuilder();
            var inQuotes = false;
            var any = false;
            int c;
            while ((c = _reader.Read()) != -1)
            {
                any = true;
                var ch = (char)c;
                if (inQuotes)
                {
                    if (ch == '"')
                    {
                        if (_reader.Peek() == '"')
                        {
                            field.Append('"');
                            _reader.Read();
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        field.Append(ch);
                    }

                    continue;
                }

                switch (ch)
                {
                    case '"':
                        inQuotes = true;
                        break;
                    case ',':
                        record.Add(field.ToString());
                        field.Clear();
                        break;
                    case '\r':
                        break;
                    case '\n':
                        record.Add(field.ToString());
                        field.Clear();
                        records.Add(record);
                        record = new List<string>();
                        break;
                    default:
                        field.Append(ch);
                        break;
                }
            }

            if (inQuotes || !any)
                return null;
            if (field.Length > 0 || record.Count > 0)
            {
                record.Add(field.ToString());
                records.Add(record);
            }

            if (records.Count == 0)
                return null;
            return new CsvExtraction(new CsvPayload(records[0], records.Skip(1)));
        }
    }

    public static class CsvExporter
    {
        /// <summary>The field as written in a CSV row: quoted (quotes doubled) when it holds a comma, quote or line break.</summary>
        public static string GetCleanCsvField(string? field)
        {
            if (string.IsNullOrEmpty(field))
                return string.Empty;
            if (field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
                return field;
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }

        public static string GetDelimitedCsvRow(IEnumerable<string> fields) => string.Join(",", fields.Select(GetCleanCsvField));
    }
}
