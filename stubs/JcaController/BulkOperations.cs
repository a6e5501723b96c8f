// Stand-in for the maker's device library (JcaController.BulkOperations): bulk updates driven from
// a zip holding bulk.json, run through the same simulated devices as the other routes.
using JcaController.BulkOperations.DataModels;

namespace JcaController.BulkOperations.DataModels
{
    /// <summary>A file a stage produced, such as exported parameters.</summary>
    public class GeneratedData
    {
        public string FileName { get; set; } = "";
        public byte[] Data { get; set; } = Array.Empty<byte>();
    }

    /// <summary>Progress of the running stage.</summary>
    public class StageUpdates
    {
        public GeneratedData? GeneratedData { get; set; }
    }

    /// <summary>What parsing and validating a bulk file found.</summary>
    public class ParseAndValidateResult
    {
        public bool ValidationSuccess { get; set; }
        public string ValidationResponse { get; set; } = "";
        public string Description { get; set; } = "";
        public string DescriptionHeader { get; set; } = "";
        public List<GeneratedData> GeneratedDatas { get; set; } = new List<GeneratedData>();
        public List<string> Stages { get; set; } = new List<string>();
        public StageUpdates? StageUpdates { get; set; }
    }
}
