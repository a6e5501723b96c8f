// Stand-in for the maker's device library (JcaController.BulkOperations): bulk updates driven from
// a zip holding bulk.json, run through the same simulated devices as the other routes.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using JcaController.BulkOperations.DataModels;
using JcaController.Communication;
using JcaController.FileOperations;
using JcaController.FileOperations.Common;
using JcaController.Parameters;
using JcaController.Reprogramming;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JcaController.BulkOperations.DataModels
{
    /// <summary>Where a stage stands; written as its name by both JSON serializers.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<StageStatus>))]
    public enum StageStatus { Pending, Running, Complete, Failed, Skipped, Cancelled }

    /// <summary>A file a stage produced, such as exported parameters.</summary>
    public class GeneratedData
    {
        public string FileName { get; set; } = "";
        public byte[] Data { get; set; } = Array.Empty<byte>();
    }

    /// <summary>Progress of the running stage.</summary>
    public class StageUpdates
    {
        /// <summary>Place of the stage in bulk.json, from 0.</summary>
        public int StageIndex { get; set; }
        /// <summary>Name of the stage.</summary>
        public string Stage { get; set; } = "";
        public StageStatus Status { get; set; }
        /// <summary>Percentage of the stage done.</summary>
        public int Progress { get; set; }
        /// <summary>What the stage is doing, or why it ended as it did.</summary>
        public string Message { get; set; } = "";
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
        /// <summary>After a run, how each stage ended (without its generated data).</summary>
        public List<StageUpdates> StageResults { get; set; } = new List<StageUpdates>();
    }

    /// <summary>bulk.json: what the bulk file is and its stages, run in order.</summary>
    public class BulkManifest
    {
        public string DescriptionHeader { get; set; } = "";
        public string Description { get; set; } = "";
        public List<BulkStage> Stages { get; set; } = new List<BulkStage>();
    }

    /// <summary>One stage: the device it works on and exactly one kind of work.</summary>
    public class BulkStage
    {
        public string Name { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        /// <summary>A parameters file in the zip, in the format /parameters/export writes.</summary>
        public string? Parameters { get; set; }
        /// <summary>Files in the zip to upload to the device.</summary>
        public List<string>? Files { get; set; }
        /// <summary>A firmware image in the zip to reprogram the device with.</summary>
        public string? Firmware { get; set; }
        /// <summary>Parameter ids to read into a generated parameters file.</summary>
        public List<uint>? ExportParameters { get; set; }
    }

    /// <summary>A parameter value as /parameters/export writes it; the ControllerIndex is that of the stage's device.</summary>
    public class BulkParameterValue
    {
        public ParameterId? ParameterId { get; set; }
        public object? Value { get; set; }
    }
}

namespace JcaController.BulkOperations
{
    /// <summary>
    /// Validates bulk files against the connected devices and the current configuration, and runs
    /// their stages in order. One run at a time (the caller holds the bulk lock); cancel and skip
    /// act on the run in progress and are ignored when there is none. A cancel stops a file upload
    /// at once; parameter writes and reprogramming finish first.
    /// </summary>
    public class BulkOperationsEngine
    {
        public const string MANIFEST_NAME = "bulk.json";
        private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        private readonly IDeviceConnectionManager _deviceConnectionManager;
        private readonly IDeviceIndexer _deviceIndexer;
        private readonly IParameterManager _parameterManager;
        private readonly IWorkerFactory _workerFactory;
        private readonly object _lock = new object();
        private CancellationTokenSource? _run;
        private bool _skipNext;
        private volatile StageUpdates? _latestStageUpdates;

        public BulkOperationsEngine(IDeviceConnectionManager deviceConnectionManager, IDeviceIndexer deviceIndexer, IParameterManager parameterManager, IWorkerFactory workerFactory)
        {
            _deviceConnectionManager = deviceConnectionManager;
            _deviceIndexer = deviceIndexer;
            _parameterManager = parameterManager;
            _workerFactory = workerFactory;
        }

        /// <summary>The last update published; null before the first run.</summary>
        public StageUpdates? LatestStageUpdates => _latestStageUpdates;

        public ParseAndValidateResult ParseAndValidate(Stream zip)
        {
            return Load(zip, out _, out _);
        }

        /// <summary>
        /// Validates the file again, then runs its stages. A failed or cancelled stage ends the run:
        /// the stages after it are Cancelled. ValidationSuccess is true when every stage completed
        /// or was skipped.
        /// </summary>
        public async Task<ParseAndValidateResult> ExecuteAsync(Stream zip)
        {
            ParseAndValidateResult result = Load(zip, out BulkManifest? manifest, out Dictionary<string, byte[]> entries);
            if (!result.ValidationSuccess)
            {
                return result;
            }
            var cancellation = new CancellationTokenSource();
            lock (_lock)
            {
                _run = cancellation;
                _skipNext = false;
            }
            try
            {
                string? stopReason = null;
                for (int index = 0; index < manifest!.Stages.Count; index++)
                {
                    BulkStage stage = manifest.Stages[index];
                    stopReason ??= cancellation.IsCancellationRequested ? "The bulk update was cancelled" : null;
                    StageUpdates outcome = stopReason != null ? Publish(index, stage, StageStatus.Cancelled, 0, stopReason)
                        : TakeSkip() ? Publish(index, stage, StageStatus.Skipped, 0, "Skipped on request")
                        : await RunStage(index, stage, entries, cancellation.Token);
                    if (outcome.Status == StageStatus.Failed || outcome.Status == StageStatus.Cancelled)
                    {
                        stopReason ??= $"Not run: stage {index + 1} '{stage.Name}' {outcome.Status.ToString().ToLowerInvariant()}";
                    }
                    if (outcome.GeneratedData != null)
                    {
                        result.GeneratedDatas.Add(outcome.GeneratedData);
                    }
                    result.StageResults.Add(new StageUpdates { StageIndex = index, Stage = stage.Name, Status = outcome.Status, Progress = outcome.Progress, Message = outcome.Message });
                }
            }
            finally
            {
                lock (_lock)
                {
                    _run = null;
                    cancellation.Dispose();
                }
            }
            StageUpdates? failed = result.StageResults.FirstOrDefault(x => x.Status == StageStatus.Failed);
            result.ValidationSuccess = result.StageResults.All(x => x.Status == StageStatus.Complete || x.Status == StageStatus.Skipped);
            result.ValidationResponse = failed != null ? $"Stage {failed.StageIndex + 1} '{failed.Stage}' failed: {failed.Message}"
                : result.ValidationSuccess ? "The bulk update is complete" : "The bulk update was cancelled";
            result.StageUpdates = LatestStageUpdates;
            return result;
        }

        /// <summary>Cancels the run in progress.</summary>
        public void Cancel()
        {
            lock (_lock)
            {
                _run?.Cancel();
            }
        }

        /// <summary>Skips the stage after the one running now.</summary>
        public void SkipNextStage()
        {
            lock (_lock)
            {
                _skipNext = _run != null;
            }
        }

        private bool TakeSkip()
        {
            lock (_lock)
            {
                bool skip = _skipNext;
                _skipNext = false;
                return skip;
            }
        }

        private StageUpdates Publish(int index, BulkStage stage, StageStatus status, int progress, string message, GeneratedData? data = null)
        {
            var update = new StageUpdates { StageIndex = index, Stage = stage.Name, Status = status, Progress = progress, Message = message, GeneratedData = data };
            _latestStageUpdates = update;
            return update;
        }

        private async Task<StageUpdates> RunStage(int index, BulkStage stage, Dictionary<string, byte[]> entries, CancellationToken token)
        {
            IDeviceConnection? device = FindDevice(stage.SerialNumber, _deviceConnectionManager.ConnectedDevices);
            if (device == null)
            {
                return Publish(index, stage, StageStatus.Failed, 0, $"Device {stage.SerialNumber} is not connected");
            }
            Publish(index, stage, StageStatus.Running, 0, "Starting");
            (StageStatus status, string message, GeneratedData? data) = stage.Parameters != null ? await SetParameters(device, entries[stage.Parameters])
                : stage.Files != null ? await UploadFiles(index, stage, device, stage.Files, entries, token)
                : stage.Firmware != null ? await Reprogram(index, stage, device, stage.Firmware, entries[stage.Firmware])
                : await ExportParameters(stage, device, stage.ExportParameters!);
            return Publish(index, stage, status, status == StageStatus.Complete ? 100 : _latestStageUpdates!.Progress, message, data);
        }

        private async Task<(StageStatus, string, GeneratedData?)> SetParameters(IDeviceConnection device, byte[] parametersFile)
        {
            uint controllerIndex = _deviceIndexer.GetIndex(device);
            List<ParameterSetByStringRequest> requests = ReadParameters(parametersFile, out _)!.Select(x => new ParameterSetByStringRequest
            {
                ParameterId = new ParameterId { Id = x.ParameterId!.Id, ControllerIndex = controllerIndex },
                ParameterValueString = Convert.ToString(x.Value, CultureInfo.InvariantCulture) ?? "",
            }).ToList();
            List<ParameterAsyncSetResult> results = await _parameterManager.SetRequestByString(requests);
            string failures = string.Join("; ", results.Where(x => !x.Success).Select(x => $"parameter {x.ParameterId.Id}: {x.Message}"));
            return failures == "" ? (StageStatus.Complete, $"{results.Count} parameters set", null) : (StageStatus.Failed, failures, null);
        }

        private async Task<(StageStatus, string, GeneratedData?)> UploadFiles(int index, BulkStage stage, IDeviceConnection device, List<string> files, Dictionary<string, byte[]> entries, CancellationToken token)
        {
            IFileService fileService = _workerFactory.GetFileOperationService(device);
            int done = 0;
            fileService.ReportProgress += (progress, eventArgs) =>
                Publish(index, stage, StageStatus.Running, (done * 100 + progress) / files.Count, $"Uploading {eventArgs.FileName}");
            foreach (string file in files)
            {
                FileServiceResult result = await fileService.WriteFileAsync(file, new MemoryStream(entries[file]), token);
                if (result.LocalResult == FileOperationsErrorCode.Canceled)
                {
                    return (StageStatus.Cancelled, $"Cancelled while uploading {file}", null);
                }
                if (result.LocalResult != FileOperationsErrorCode.None)
                {
                    return (StageStatus.Failed, $"Uploading {file} failed: {result.ControllerResult}", null);
                }
                done++;
            }
            return (StageStatus.Complete, $"{files.Count} files uploaded", null);
        }

        private async Task<(StageStatus, string, GeneratedData?)> Reprogram(int index, BulkStage stage, IDeviceConnection device, string fileName, byte[] image)
        {
            IReprogrammer? reprogrammer = _workerFactory.GetReprogrammer();
            if (reprogrammer == null)
            {
                return (StageStatus.Failed, "No reprogrammer is available", null);
            }
            reprogrammer.ReprogramStatusUpdate += (sender, e) => Publish(index, stage, StageStatus.Running, e.PercentageComplete, e.CurrentState.ToString());
            return await reprogrammer.StartReprogramAsync(device, fileName, image)
                ? (StageStatus.Complete, $"Reprogrammed with {fileName}", null) : (StageStatus.Failed, $"Reprogramming with {fileName} failed", null);
        }

        /// <summary>Reads the parameters into a file named after the device, in the format /parameters/export writes.</summary>
        private async Task<(StageStatus, string, GeneratedData?)> ExportParameters(BulkStage stage, IDeviceConnection device, List<uint> ids)
        {
            uint controllerIndex = _deviceIndexer.GetIndex(device);
            List<ParameterAsyncGetResult> results = await _parameterManager.GetRequest(ids.Select(x => new ParameterId { Id = x, ControllerIndex = controllerIndex }).ToList(), 3000, 500);
            string failures = string.Join("; ", results.Where(x => !x.Success).Select(x => $"parameter {x.ParameterId.Id}: {x.Message}"));
            if (failures != "")
            {
                return (StageStatus.Failed, failures, null);
            }
            string json = JsonConvert.SerializeObject(results.Select(x => new BulkParameterValue { ParameterId = x.ParameterId, Value = x.Value }), Formatting.Indented);
            var data = new GeneratedData { FileName = $"{stage.SerialNumber}_parameters.json", Data = Encoding.UTF8.GetBytes(json) };
            return (StageStatus.Complete, $"{results.Count} parameters read into {data.FileName}", data);
        }

        private static IDeviceConnection? FindDevice(string serialNumber, List<IDeviceConnection> devices)
        {
            return devices.FirstOrDefault(x => x.DeviceInformation.SerialNumber == serialNumber);
        }

        /// <summary>Reads the zip's entries and bulk.json, and checks every stage.</summary>
        private ParseAndValidateResult Load(Stream zip, out BulkManifest? manifest, out Dictionary<string, byte[]> entries)
        {
            var result = new ParseAndValidateResult();
            manifest = null;
            entries = new Dictionary<string, byte[]>();
            var zipData = new MemoryStream();
            zip.CopyTo(zipData);
            try
            {
                using var archive = new ZipArchive(zipData, ZipArchiveMode.Read);
                foreach (ZipArchiveEntry entry in archive.Entries.Where(x => x.Name != ""))
                {
                    using Stream entryStream = entry.Open();
                    var data = new MemoryStream();
                    entryStream.CopyTo(data);
                    entries[entry.FullName] = data.ToArray();
                }
            }
            catch (InvalidDataException e)
            {
                result.ValidationResponse = $"The bulk file is not a zip: {e.Message}";
                return result;
            }
            if (!entries.TryGetValue(MANIFEST_NAME, out byte[]? manifestData))
            {
                result.ValidationResponse = $"The zip holds no {MANIFEST_NAME}";
                return result;
            }
            try
            {
                manifest = JsonConvert.DeserializeObject<BulkManifest>(ReadText(manifestData), _jsonSettings);
            }
            catch (JsonException e)
            {
                result.ValidationResponse = $"{MANIFEST_NAME} does not parse: {e.Message}";
                return result;
            }
            if (manifest?.Stages == null || manifest.Stages.Count == 0 || manifest.Stages.Contains(null!))
            {
                result.ValidationResponse = $"{MANIFEST_NAME} lists no stages, or an empty one";
                return result;
            }
            result.DescriptionHeader = manifest.DescriptionHeader ?? "";
            result.Description = manifest.Description ?? "";
            result.Stages = manifest.Stages.Select(x => x.Name).ToList();

            var problems = new List<string>();
            List<IDeviceConnection> connected = _deviceConnectionManager.ConnectedDevices;
            for (int index = 0; index < manifest.Stages.Count; index++)
            {
                BulkStage stage = manifest.Stages[index];
                problems.AddRange(ValidateStage(stage, connected, entries).Select(x => $"Stage {index + 1} '{stage.Name}': {x}"));
            }
            result.ValidationSuccess = problems.Count == 0;
            result.ValidationResponse = result.ValidationSuccess ? $"{manifest.Stages.Count} stages are ready to run" : string.Join("; ", problems);
            return result;
        }

        private List<string> ValidateStage(BulkStage stage, List<IDeviceConnection> connected, Dictionary<string, byte[]> entries)
        {
            var problems = new List<string>();
            if (new object?[] { stage.Parameters, stage.Files, stage.Firmware, stage.ExportParameters }.Count(x => x != null) != 1)
            {
                problems.Add("a stage needs exactly one of Parameters, Files, Firmware or ExportParameters");
            }
            if (FindDevice(stage.SerialNumber, connected) == null)
            {
                problems.Add($"device {stage.SerialNumber} is not connected");
            }
            var files = new List<string?> { stage.Parameters, stage.Firmware }.Concat(stage.Files ?? new List<string>()).OfType<string>();
            problems.AddRange(files.Where(x => !entries.ContainsKey(x)).Select(x => $"{x} is not in the zip"));

            List<uint> ids = stage.ExportParameters ?? new List<uint>();
            if (stage.Parameters != null && entries.TryGetValue(stage.Parameters, out byte[]? parametersFile))
            {
                List<BulkParameterValue>? values = ReadParameters(parametersFile, out string error);
                if (values == null)
                {
                    problems.Add($"{stage.Parameters} is not a parameters file: {error}");
                }
                ids = values?.Select(x => x.ParameterId!.Id).ToList() ?? ids;
            }
            problems.AddRange(ids.Distinct().Where(id => !_parameterManager.Parameters.Any(x => x.Description.ParameterId.Id == id))
                .Select(id => $"parameter {id} is not in the current configuration"));
            return problems;
        }

        /// <summary>The entries of a parameters file, or null and why it is not one.</summary>
        private static List<BulkParameterValue>? ReadParameters(byte[] data, out string error)
        {
            error = "";
            try
            {
                List<BulkParameterValue>? values = JsonConvert.DeserializeObject<List<BulkParameterValue>>(ReadText(data), _jsonSettings);
                if (values != null && values.All(x => x?.ParameterId != null))
                {
                    return values;
                }
                error = "every entry needs a ParameterId";
            }
            catch (JsonException e)
            {
                error = e.Message;
            }
            return null;
        }

        private static string ReadText(byte[] data)
        {
            using var reader = new StreamReader(new MemoryStream(data), Encoding.UTF8);
            return reader.ReadToEnd();
        }
    }
}
