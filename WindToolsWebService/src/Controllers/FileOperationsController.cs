/*
 * Moves files between this web service and a connected controller: listing its directory,
 * downloading one file or several into a zip, downloading datalogs and converting them to one CSV,
 * converting uploaded local datalogs, uploading and removing. Output is written into a new
 * GUID-named folder under the system temp directory, and that GUID is stored as DownloadKey so
 * GetTempFileName can locate the output later. Two concurrent dictionaries keyed by the device
 * connection GUID hold per-device state: the model currently being transferred, whose Progress the
 * file service's progress event updates, and a cancellation source that CancelFileOperation trips.
 * Request models are updated in place with error codes and notes and handed back.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using Common.Logging;
using Common.Tools;
using JcaController.Communication;
using JcaController.Datalogs;
using JcaController.FileOperations;
using JcaController.FileOperations.Common;
using JcaController.Parameters;
using Microsoft.AspNetCore.Http;
using WindToolsService.Common;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
    public class FileOperationsController : IFileOperationsController
    {
        private IWorkerFactory _workerFactory;
        /// <summary>
        /// The model being processed per device. It is the caller's own model object, so progress
        /// written to it shows on the returned list and through GetCurrentFile.
        /// </summary>
        private ConcurrentDictionary<string, FileOperationsModel> _currentFile;
        private ILog _logger;
        /// <summary>
        /// One cancellation source per device, replaced at the start of each download and upload
        /// operation.
        /// </summary>
        private ConcurrentDictionary<string, CancellationTokenSource> _cancellationTokenSources;
        public FileOperationsController(IWorkerFactory workerFactory, ILogProvider logProvider)
        {
            _logger = logProvider.GetLogger<FileOperationsController>();
            _workerFactory = workerFactory;
            _currentFile = new ConcurrentDictionary<string, FileOperationsModel>();
            _cancellationTokenSources = new ConcurrentDictionary<string, CancellationTokenSource>();
        }

        private IFileService GetFileService(IDeviceConnection device)
        {
            IFileService service = _workerFactory.GetFileOperationService(device);

            // The handler captures this device's GUID, so progress from this service lands on that
            // device's entry in _currentFile.
            FileOpProgressReportHandler handler = (int progress, JcaController.FileOperations.EventArgs.FileOperationArguments eventArgs) =>
            {
                FileService_ReportProgress(progress, eventArgs, DeviceConnectionModel.GetDeviceConnectionGuid(device));                
            };

            service.ReportProgress += handler;
            return service;
        }

        public async Task<List<FileOperationsModel>> GetFiles(IDeviceConnection device)
        {
            // Each listing entry becomes one model, in the same order.
            IList<ControllerFileInformation> controllerFileInformation = (await GetFileService(device).ListDirectoryAsync()).Listing;
            List<FileOperationsModel> files = new List<FileOperationsModel>();

            foreach (ControllerFileInformation info in controllerFileInformation)
            {
                files.Add(FileOperationsModel.Create(info));
            }

            return files;
        }
        public async Task<List<FileOperationsModel>> DownloadFile(IDeviceConnection device, List<FileOperationsModel> file)
        {
            // Gives this download a fresh, uncancelled token, so a cancel from an earlier
            // operation does not carry over.
            ResetCancellationTokenSource(device);
            IFileService fileService = GetFileService(device);
            // Only the first model in the list is downloaded, and an empty list throws at file[0].
            // Whether or not the device already has an entry, it now points at this model so
            // progress reports reach it.
            _currentFile.AddOrUpdate(DeviceConnectionModel.GetDeviceConnectionGuid(device), file[0], (string k, FileOperationsModel v) =>
            {
                return file[0];
            });
            string key = Guid.NewGuid().ToString();
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), key));

            // The whole file is read into memory first and then written to the temp file in one
            // call, including when the read reports an error.
            using (MemoryStream controllerFileStream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(File.Open(GetTempFileName(key, file[0].FileName), FileMode.Create)))
            {
                // The indexer finds an entry here because ResetCancellationTokenSource has just
                // added one for this device.
                CancellationToken cancellationToken = _cancellationTokenSources[DeviceConnectionModel.GetDeviceConnectionGuid(device)].Token;
                file[0].DownloadKey = key;
                FileServiceResult result = await fileService.ReadFileAsync(file[0].FileName, controllerFileStream, file[0].FileSize, cancellationToken);
                // LocalResult is assumed to be present on every result; a null would throw here.
                file[0].ErrorCodes = result.LocalResult!.Value;
                file[0].ErrorNotes = GetErrorNotes(result.ControllerResult);

                writer.Write(controllerFileStream.ToArray());
            }

            return file;
        }

        public async Task<List<FileOperationsModel>> DownloadFilesZip(IDeviceConnection device, List<FileOperationsModel> files)
        {
            ResetCancellationTokenSource(device);
            IFileService fileService = GetFileService(device);
            CancellationToken ct = _cancellationTokenSources[DeviceConnectionModel.GetDeviceConnectionGuid(device)].Token;
            string deviceGuid = DeviceConnectionModel.GetDeviceConnectionGuid(device);
            // A placeholder is added only when the device has no entry; each loop pass then
            // replaces it with the file being read.
            _currentFile.TryAdd(deviceGuid, new FileOperationsModel());

            string key = Guid.NewGuid().ToString();
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), key));

            // Disposing the archive writes the zip directory and, because leaveOpen is false,
            // closes the file stream.
            using (FileStream zipFileStream = new FileStream(GetTempFileName(key, "ControllerFiles.zip"), FileMode.Create))
            using (ZipArchive zipArchive = new ZipArchive(zipFileStream, ZipArchiveMode.Create, false))
            {
                int filesIndex = 0;
                foreach (FileOperationsModel file in files)
                {
                    // Cancellation is checked before each file. After a cancel, the file in flight
                    // receives the token, and every later file is marked Canceled without being
                    // read.
                    if (!ct.IsCancellationRequested)
                    {
                        _currentFile[deviceGuid] = file;
                        // FileIndex is the zero-based position in the request list; for example,
                        // the third file gets 2.
                        _currentFile[deviceGuid].FileIndex = filesIndex++;
                        ZipArchiveEntry? zipArchiveEntry = zipArchive.CreateEntry(file.FileName);

                        using (MemoryStream controllerFileStream = new MemoryStream())
                        using (BinaryWriter writer = new BinaryWriter(zipArchiveEntry.Open()))
                        {
                            file.DownloadKey = key;
                            FileServiceResult result = await fileService.ReadFileAsync(file.FileName, controllerFileStream, file.FileSize, ct);
                            file.ErrorCodes = result.LocalResult!.Value;
                            file.ErrorNotes = GetErrorNotes(result.ControllerResult);

                            writer.Write(controllerFileStream.ToArray());
                        }
                    }
                    else
                    {
                        file.ErrorCodes = FileOperationsErrorCode.Canceled;
                        _logger.InfoFormat("File download was cancelled by the user");
                    }
                }
            }

            return files;
        }

        public async Task<List<FileOperationsModel>> DownloadConvertDataLogsToCsv(IDeviceConnection device, List<FileOperationsModel> files, List<ParameterDescriptor> parameterDescriptors)
        {
            ResetCancellationTokenSource(device);
            IFileService fileService = GetFileService(device);
            CancellationToken ct = _cancellationTokenSources[DeviceConnectionModel.GetDeviceConnectionGuid(device)].Token;
            string deviceGuid = DeviceConnectionModel.GetDeviceConnectionGuid(device);
            _currentFile.TryAdd(deviceGuid, new FileOperationsModel());

            string key = Guid.NewGuid().ToString();
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), key));

            // Sorting by name fixes the order in which the logs reach the parser. The returned
            // list is this sorted copy, not the caller's order.
            List<FileOperationsModel> sortedfiles = files.OrderBy(x => x.FileName).ToList();

            DataLogResult? datalogResult = null;
            using (StreamWriter writer = new StreamWriter(File.Open(GetTempFileName(key, "DataLog.csv"), FileMode.Create)))
            {
                List<Stream> streams = new List<Stream>();
                int filesIndex = 0;
                foreach (FileOperationsModel file in sortedfiles)
                {
                    if (!ct.IsCancellationRequested)
                    {
                        _currentFile[deviceGuid] = file;
                        _currentFile[deviceGuid].FileIndex = filesIndex++;
                        // These streams stay open until parsing because the parser takes all of
                        // them at once. Only successful reads are kept and later disposed.
                        MemoryStream controllerFileStream = new MemoryStream();
                        file.DownloadKey = key;

                        FileServiceResult result = await fileService.ReadFileAsync(file.FileName, controllerFileStream, file.FileSize, ct);
                        file.ErrorCodes = result.LocalResult!.Value;
                        file.ErrorNotes = GetErrorNotes(result.ControllerResult);

                        if (file.ErrorCodes == FileOperationsErrorCode.None)
                            streams.Add(controllerFileStream);
                        
                    }
                    else
                    {
                        file.ErrorCodes = FileOperationsErrorCode.Canceled;
                        _logger.InfoFormat("Datalog download was cancelled by the user");
                    }
                }

                // After a cancel nothing is parsed, no CSV model is appended, and DataLog.csv is
                // left empty.
                if (!ct.IsCancellationRequested)
                {
                    // With no successful reads, datalogResult stays null and
                    // CreateCsvFileOperationsModel reports the CSV as CorruptDataLog.
                    if(streams.Count > 0)
                    {
                        datalogResult = DataLogParser.Deserialize(streams, parameterDescriptors);
                        writer.Write(datalogResult.ParsedResult);
                    }
                    // These are the files whose streams went to the parser, in the same order, so
                    // index x of StreamResults matches parsedFiles[x].
                    List<FileOperationsModel> parsedFiles = sortedfiles.Where(x => x.ErrorCodes == FileOperationsErrorCode.None).ToList();
                    // The CSV entry is appended last, after all source files.
                    sortedfiles.Add(CreateCsvFileOperationsModel(datalogResult, parsedFiles));
                }

                foreach (Stream stream in streams)
                {
                    stream.Dispose();
                }
            }

            return sortedfiles;
        }

        /// <summary>
        /// Converts datalogs uploaded by the client, with no device, progress or cancellation, and
        /// parses every uploaded file. The result is a single model for the CSV, carrying the key
        /// for its folder.
        /// </summary>
        public async Task<List<FileOperationsModel>> DownloadConvertLocalDataLogsToCsv(IEnumerable<IFormFile> files, List<ParameterDescriptor> parameterDescriptors)
        {
            string key = Guid.NewGuid().ToString();
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), key));
            List<FileOperationsModel> returnedFiles = new List<FileOperationsModel>();

            using (StreamWriter writer = new StreamWriter(File.Open(GetTempFileName(key, "DataLog.csv"), FileMode.Create)))
            {
                List<Stream> streams = new List<Stream>();
                List<FileOperationsModel> sourceFiles = new List<FileOperationsModel>();

                foreach (IFormFile file in files)
                {
                    // Each upload is copied into memory. streams and sourceFiles grow together, so
                    // their indices match StreamResults.
                    MemoryStream ms = new MemoryStream();
                    await file.OpenReadStream().CopyToAsync(ms);
                    streams.Add(ms);
                    sourceFiles.Add(new FileOperationsModel { FileName = file.FileName });
                }

                DataLogResult result = DataLogParser.Deserialize(streams, parameterDescriptors);
                writer.Write(result.ParsedResult);
                FileOperationsModel fom = CreateCsvFileOperationsModel(result, sourceFiles);
                fom.DownloadKey = key;
                returnedFiles.Add(fom);

                foreach (Stream stream in streams)
                {
                    stream.Dispose();
                }
            }

            return returnedFiles;

        }

        private static FileOperationsModel CreateCsvFileOperationsModel(DataLogResult? result, List<FileOperationsModel> files)
        {
            string filename = "csv file";

            // A null result means nothing was parsed, so the CSV is reported corrupt with no size.
            if (result == null)
            {
                return new FileOperationsModel
                {
                    FileName = filename,
                    ErrorCodes = FileOperationsErrorCode.CorruptDataLog
                };
            }

            // The size is a UTF-8 byte count, matching the file written by StreamWriter. For
            // example, "a,b\n" gives 4.
            int filesize = result.ParsedResult == null ? 0 : Encoding.UTF8.GetByteCount(result.ParsedResult);
            FileOperationsErrorCode errorCode = FileOperationsErrorCode.None;
            StringBuilder sb = new StringBuilder();
            // DataLogError values not listed here leave the code as None and the notes empty.
            switch (result.ErrorCode)
            {
                case DataLogError.None:
                    errorCode = FileOperationsErrorCode.None;
                    break;
                case DataLogError.IndividualStreamCorrupt:
                    {
                        errorCode = FileOperationsErrorCode.CorruptDataLog;
                        sb.Append(" - One of more of the datalogs were corrupt. File(s): ");
                        // Assumes files is index-aligned with StreamResults. For example, results
                        // [None, a non-None error, None] for files a, b, c give the note " - One
                        // of more of the datalogs were corrupt. File(s): b " followed by a
                        // newline.
                        for (int x = 0; x < result.StreamResults.Count; x++)
                        {
                            if (result.StreamResults[x] != DataLogError.None)
                            {
                                sb.Append($"{files[x].FileName} ");
                            }

                        }
                        sb.AppendLine();
                        break;
                    }
                case DataLogError.DateTimeRolledOverDueToPowercycle:
                    {
                        errorCode = FileOperationsErrorCode.CorruptDataLog;
                        sb.AppendLine(" - One of more of the datalogs dates were corrupt because of a powercycle.");
                        break;
                    }
                case DataLogError.SchemaError:
                    {
                        errorCode = FileOperationsErrorCode.CorruptDataLog;
                        sb.AppendLine(" - The parameters in the datalog do not match the current configuration.");
                        break; 
                    }
            }
            // filesize is never negative, so the cast to uint keeps its value.
            return new FileOperationsModel
            {
                FileName = filename,
                ErrorCodes = errorCode,
                FileSize = (uint)filesize,
                ErrorNotes = sb.ToString(),
            };
        }

        /// <summary>
        /// Writes each model's FileContents to the controller in list order, tracking the current
        /// file and honouring cancellation between files, as the download methods do.
        /// </summary>
        public async Task<List<FileOperationsModel>> UploadFiles(IDeviceConnection device, List<FileOperationsModel> files)
        {
            ResetCancellationTokenSource(device);
            IFileService fileService = GetFileService(device);
            CancellationToken ct = _cancellationTokenSources[DeviceConnectionModel.GetDeviceConnectionGuid(device)].Token;
            string deviceGuid = DeviceConnectionModel.GetDeviceConnectionGuid(device);
            _currentFile.TryAdd(deviceGuid, new FileOperationsModel());

            int filesIndex = 0;
            foreach (FileOperationsModel file in files)
            {
                if (!ct.IsCancellationRequested)
                {
                    _currentFile[deviceGuid] = file;
                    _currentFile[deviceGuid].FileIndex = filesIndex++;
                    // FileContents must be set, because the MemoryStream constructor throws on a
                    // null buffer.
                    using (MemoryStream fileStream = new MemoryStream(file.FileContents))
                    {
                        FileServiceResult result = await fileService.WriteFileAsync(file.FileName, fileStream, ct);
                        file.ErrorCodes = result.LocalResult!.Value;
                        file.ErrorNotes = GetErrorNotes(result.ControllerResult);
                    }

                    // The contents are dropped after the write, so the uploaded bytes are not kept
                    // on the model that is returned.
                    file.FileContents = null;
                }
                else
                {
                    file.ErrorCodes = FileOperationsErrorCode.Canceled;
                    _logger.InfoFormat("File upload was cancelled by the user");
                }

            }

            return files;
        }

        /// <summary>
        /// Deletes each file in order with no cancellation check or token, so every file is
        /// attempted. The device's cancellation source is not reset here.
        /// </summary>
        public async Task<List<FileOperationsModel>> RemoveFiles(IDeviceConnection device, List<FileOperationsModel> files)
        {
            IFileService fileService = GetFileService(device);
            string deviceGuid = DeviceConnectionModel.GetDeviceConnectionGuid(device);
            _currentFile.TryAdd(deviceGuid, new FileOperationsModel());

            int fileIndex = 0;
            foreach (FileOperationsModel file in files)
            {
                _currentFile[deviceGuid] = file;
                _currentFile[deviceGuid].FileIndex = fileIndex++;

                FileServiceResult result = await fileService.RemoveFileAsync(file.FileName);
                file.ErrorCodes = result.LocalResult!.Value;
                file.ErrorNotes = GetErrorNotes(result.ControllerResult);
            }

            return files;
        }

        /// <summary>
        /// Sets the percentage on whatever model is current for the device. The event arguments are
        /// not used, and reports for a device with no entry are dropped.
        /// </summary>
        private void FileService_ReportProgress(int percentProgress, JcaController.FileOperations.EventArgs.FileOperationArguments eventArgs, string deviceGuid)
        {
            if (_currentFile.ContainsKey(deviceGuid))
            {
                _currentFile[deviceGuid].Progress = percentProgress;
            }
        }

        /// <summary>
        /// Disposes and removes the device's previous source before adding a new one, so the next
        /// token starts uncancelled.
        /// </summary>
        private void ResetCancellationTokenSource(IDeviceConnection device)
        {
            string deviceGuid = DeviceConnectionModel.GetDeviceConnectionGuid(device);
            if (_cancellationTokenSources.TryRemove(deviceGuid, out CancellationTokenSource? oldSource))
            {
                oldSource.Dispose();
            }
            _cancellationTokenSources.TryAdd(deviceGuid, new CancellationTokenSource());
        }

        /// <summary>
        /// Never returns null: a device with no recorded file gets a blank model.
        /// </summary>
        public FileOperationsModel GetCurrentFile(string deviceGuid)
        {
            if (_currentFile.TryGetValue(deviceGuid, out FileOperationsModel? fileOperationsModel))
                return fileOperationsModel;
            return new FileOperationsModel();
        }

        /// <summary>
        /// Resolves the key folder and the file to full paths, and throws ArgumentException when
        /// either leaves its parent. For example, a file name such as "../x" resolves into the temp
        /// root itself and is rejected. The default name matches the zip written by
        /// DownloadFilesZip.
        /// </summary>
        public string GetTempFileName(string guid, string fileName = "ControllerFiles.zip")
        {
            string tempRoot = Path.GetFullPath(Path.GetTempPath());
            string folder = Path.GetFullPath(Path.Combine(tempRoot, guid));
            string path = Path.GetFullPath(Path.Combine(folder, fileName));

            if (!IsWithinFolder(tempRoot, folder) || !IsWithinFolder(folder, path))
            {
                throw new ArgumentException($"Invalid file name: {fileName}", nameof(fileName));
            }

            return path;
        }

        private static bool IsWithinFolder(string folder, string path)
        {
            // The trailing separator stops a sibling that shares a prefix from passing: with
            // folder "/tmp/a", "/tmp/ab/f" does not start with "/tmp/a/". The comparison ignores
            // case.
            string prefix = Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar;
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does nothing for a device that has no source yet. Otherwise, the running download or
        /// upload sees the cancelled token at its next check.
        /// </summary>
        public void CancelFileOperation(string deviceGuid)
        {
            if (_cancellationTokenSources.TryGetValue(deviceGuid, out CancellationTokenSource? source))
            {
                source.Cancel();
            }
        }

        /// <summary>
        /// A null or Ok code gives an empty note; any other code gives its enum name.
        /// </summary>
        private string GetErrorNotes(FileOperationResultCode? code)
        {
            if (code != null && code != FileOperationResultCode.Ok)
                return code.ToString()!;
            return "";

        }
    }
}
