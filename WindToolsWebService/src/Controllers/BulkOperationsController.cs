using System.Runtime.CompilerServices;
using Common.Logging;
using Common.Tools;
using JcaController.BulkOperations;
using JcaController.BulkOperations.DataModels;
using JcaController.Communication;
using JcaController.Parameters;
using WindToolsService.Common;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
    /// <summary>
    /// Runs bulk files, uploaded or from the Cumulus folder, through the device library's bulk
    /// engine, and turns the files its stages generate into downloads: each generated file is saved
    /// once, in a new temp folder whose name is its download key.
    /// </summary>
    public class BulkOperationsController : IBulkOperationsController
    {
        private readonly BulkOperationsEngine _engine;
        private readonly IFileOperationsController _fileOperationsController;
        private readonly ILog _logger;

        /// <summary>
        /// Download key of each generated file already saved, so a poll and the end of the run do
        /// not save it twice.
        /// </summary>
        private readonly ConditionalWeakTable<GeneratedData, string> _downloadKeys = new ConditionalWeakTable<GeneratedData, string>();
        private readonly object _downloadLock = new object();

        public BulkOperationsController(IDeviceConnectionManager deviceConnectionManager, IDeviceIndexer deviceIndexer, IParameterManager parameterManager,
            IWorkerFactory workerFactory, IFileOperationsController fileOperationsController, ILogProvider logProvider)
        {
            _logger = logProvider.GetLogger<BulkOperationsController>();
            _engine = new BulkOperationsEngine(deviceConnectionManager, deviceIndexer, parameterManager, workerFactory);
            _fileOperationsController = fileOperationsController;
        }

        /// <summary>
        /// The last stage update of the running or last run; null before the first run.
        /// </summary>
        public StageUpdates LatestStageUpdates => _engine.LatestStageUpdates!;

        public ParseAndValidateResult ParseAndValidateBulkFile(Stream zipStream)
        {
            return _engine.ParseAndValidate(zipStream);
        }

        public ParseAndValidateResult ParseAndValidateCumulusBulkFile(string fileName)
        {
            string? path = GetCumulusFilePath(fileName, out string reason);
            if (path == null)
            {
                return new ParseAndValidateResult { ValidationResponse = reason };
            }
            using FileStream stream = File.OpenRead(path);
            return _engine.ParseAndValidate(stream);
        }

        /// <summary>
        /// Runs the stages and lists a download key for every file they generated.
        /// </summary>
        public async Task<BulkExecuteResultModel> ExecuteBulkUpdate(Stream zipStream)
        {
            _logger.Info("Bulk update started");
            ParseAndValidateResult result = await _engine.ExecuteAsync(zipStream);
            _logger.Info($"Bulk update ended: {result.ValidationResponse}");
            var model = new BulkExecuteResultModel(result) { StageResults = result.StageResults };
            lock (_downloadLock)
            {
                model.DownloadKeys = result.GeneratedDatas.Select(GetDownloadKey).ToList();
            }
            return model;
        }

        /// <summary>
        /// Lists the zips of the Cumulus folder and the release notes, the first markdown file there.
        /// </summary>
        public Task<CumulusBulkUpdatesModel> GetCumulusBulkUpdates()
        {
            var model = new CumulusBulkUpdatesModel
            {
                BulkupdateFiles = Directory.GetFiles(FilePaths.CUMULUS_BULK_UPDATES_PATH, "*.zip").Select(x => Path.GetFileName(x)).Order().ToList(),
            };
            string? releaseNotes = Directory.GetFiles(FilePaths.CUMULUS_BULK_UPDATES_PATH, "*.md").Order().FirstOrDefault();
            model.ReleaseNotesMarkdown = releaseNotes == null ? "" : File.ReadAllText(releaseNotes);
            model.IsCumulusBulkUpdatesAvailable = model.BulkupdateFiles.Count > 0;
            model.Message = model.IsCumulusBulkUpdatesAvailable ? $"{model.BulkupdateFiles.Count} Cumulus bulk updates available" : "No Cumulus bulk updates are available";
            return Task.FromResult(model);
        }

        public async Task<BulkExecuteResultModel> ExecuteBulkUpdateFromCumulus(string fileName)
        {
            string? path = GetCumulusFilePath(fileName, out string reason);
            if (path == null)
            {
                return new BulkExecuteResultModel(new ParseAndValidateResult { ValidationResponse = reason });
            }
            using FileStream stream = File.OpenRead(path);
            return await ExecuteBulkUpdate(stream);
        }

        public void CancelBulkOperation()
        {
            _engine.Cancel();
        }

        public void SkipNextBulkOperationStep()
        {
            _engine.SkipNextStage();
        }

        /// <summary>
        /// Saves the update's generated file, if any, under its download key and clears it from the
        /// update.
        /// </summary>
        public void ProcessGeneratedConfigFile(StageUpdates update)
        {
            lock (_downloadLock)
            {
                GeneratedData? data = update?.GeneratedData;
                if (data != null)
                {
                    GetDownloadKey(data);
                    update!.GeneratedData = null;
                }
            }
        }

        /// <summary>
        /// The key the file was saved under, saving it in a new temp folder the first time. Called
        /// under the download lock.
        /// </summary>
        private string GetDownloadKey(GeneratedData data)
        {
            if (!_downloadKeys.TryGetValue(data, out string? key))
            {
                key = Guid.NewGuid().ToString();
                Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), key));
                File.WriteAllBytes(_fileOperationsController.GetTempFileName(key, Path.GetFileName(data.FileName)), data.Data);
                _downloadKeys.Add(data, key);
            }
            return key;
        }

        /// <summary>
        /// The path of a zip directly inside the Cumulus folder, or null and why the name is refused.
        /// </summary>
        private static string? GetCumulusFilePath(string fileName, out string reason)
        {
            string folder = Path.GetFullPath(FilePaths.CUMULUS_BULK_UPDATES_PATH).TrimEnd(Path.DirectorySeparatorChar);
            string path = Path.GetFullPath(Path.Combine(folder, fileName ?? ""));
            reason = "";
            if (Path.GetDirectoryName(path) != folder || Path.GetExtension(path) != ".zip")
            {
                reason = $"'{fileName}' is not a bulk file of the Cumulus folder";
                return null;
            }
            if (!File.Exists(path))
            {
                reason = $"'{fileName}' was not found in the Cumulus folder";
                return null;
            }
            return path;
        }
    }
}
