// Stand-in for the maker's device library (JcaController.Datalogs). A datalog is UTF-8 text: a
// header "Timestamp,<parameter id>,..." and rows "<ISO 8601 time>,<value>,...".
using System.Globalization;
using System.Text;
using JcaController.Parameters;

namespace JcaController.Datalogs
{
    public enum DataLogError { None, IndividualStreamCorrupt, DateTimeRolledOverDueToPowercycle, SchemaError }

    /// <summary>The CSV of all streams, the first error met, and one result per stream in input order.</summary>
    public class DataLogResult
    {
        public string? ParsedResult { get; set; }
        public DataLogError ErrorCode { get; set; }
        public List<DataLogError> StreamResults { get; set; } = new List<DataLogError>();
    }

    public static class DataLogParser
    {
        /// <summary>
        /// Writes one CSV, "Timestamp,&lt;parameter name&gt;,...", with the rows of every stream that
        /// parses. A stream that does not parse is left out as IndividualStreamCorrupt, one naming a
        /// parameter the descriptors lack as SchemaError; a stream whose time goes backwards is kept
        /// and marked DateTimeRolledOverDueToPowercycle.
        /// </summary>
        public static DataLogResult Deserialize(List<Stream> streams, List<ParameterDescriptor> descriptors)
        {
            var result = new DataLogResult();
            var columns = new List<uint>();
            var rows = new List<(string Time, Dictionary<uint, string> Values)>();
            foreach (Stream stream in streams)
            {
                stream.Position = 0;
                string[] lines = new StreamReader(stream, Encoding.UTF8).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.TrimEnd('\r')).ToArray();
                DataLogError error = Parse(lines, descriptors, out List<uint> ids, out var streamRows);
                result.StreamResults.Add(error);
                if (error != DataLogError.None && result.ErrorCode == DataLogError.None)
                {
                    result.ErrorCode = error;
                }
                if (error == DataLogError.None || error == DataLogError.DateTimeRolledOverDueToPowercycle)
                {
                    columns.AddRange(ids.Except(columns));
                    rows.AddRange(streamRows);
                }
            }

            var csv = new StringBuilder();
            csv.AppendLine(string.Join(",", new[] { "Timestamp" }.Concat(columns.Select(id => descriptors.First(x => x.ParameterId.Id == id).Name))));
            foreach (var row in rows)
            {
                csv.AppendLine(string.Join(",", new[] { row.Time }.Concat(columns.Select(id => row.Values.GetValueOrDefault(id, "")))));
            }
            result.ParsedResult = csv.ToString();
            return result;
        }

        private static DataLogError Parse(string[] lines, List<ParameterDescriptor> descriptors, out List<uint> ids, out List<(string, Dictionary<uint, string>)> rows)
        {
            ids = new List<uint>();
            rows = new List<(string, Dictionary<uint, string>)>();
            string[] header = lines.FirstOrDefault()?.Split(',') ?? Array.Empty<string>();
            if (header.Length < 2 || header[0] != "Timestamp")
            {
                return DataLogError.IndividualStreamCorrupt;
            }
            foreach (string column in header.Skip(1))
            {
                if (!uint.TryParse(column, out uint id))
                {
                    return DataLogError.IndividualStreamCorrupt;
                }
                ids.Add(id);
            }
            if (ids.Any(id => !descriptors.Any(x => x.ParameterId.Id == id)))
            {
                return DataLogError.SchemaError;
            }
            DataLogError error = DataLogError.None;
            DateTime last = DateTime.MinValue;
            foreach (string line in lines.Skip(1))
            {
                string[] cells = line.Split(',');
                if (cells.Length != header.Length || !DateTime.TryParse(cells[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime time))
                {
                    return DataLogError.IndividualStreamCorrupt;
                }
                if (time < last)
                {
                    error = DataLogError.DateTimeRolledOverDueToPowercycle;
                }
                last = time;
                var values = new Dictionary<uint, string>();
                for (int i = 0; i < ids.Count; i++)
                {
                    values[ids[i]] = cells[i + 1];
                }
                rows.Add((cells[0], values));
            }
            return error;
        }
    }
}
