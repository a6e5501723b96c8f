// Stand-in for the maker's device library (JcaController.FileOperations): file transfers with a
// simulated device's in-memory file store.
using JcaController.Communication;
using JcaController.FileOperations;
using JcaController.FileOperations.EventArgs;

namespace JcaController.FileOperations
{
    /// <summary>Outcome of a file operation on this side.</summary>
    public enum FileOperationsErrorCode { None, Canceled, CorruptDataLog, FailDeviceInUse, ControllerError }

    /// <summary>A file on a device.</summary>
    public class ControllerFileInformation
    {
        public string Name { get; set; } = "";
        public DateTime Timestamp { get; set; }
        public uint Size { get; set; }
    }
}

namespace JcaController.FileOperations.EventArgs
{
    /// <summary>Which file a progress report is about.</summary>
    public class FileOperationArguments : System.EventArgs
    {
        public string FileName { get; set; } = "";
    }
}

namespace JcaController.FileOperations.Common
{
    /// <summary>Outcome of a file operation as the device reports it.</summary>
    public enum FileOperationResultCode { Ok, FileNotFound }

    public delegate void FileOpProgressReportHandler(int progress, FileOperationArguments eventArgs);

    /// <summary>Outcome of a file operation; Listing is filled by a directory listing.</summary>
    public class FileServiceResult
    {
        public FileOperationsErrorCode? LocalResult { get; set; }
        public FileOperationResultCode? ControllerResult { get; set; }
        public IList<ControllerFileInformation> Listing { get; set; } = new List<ControllerFileInformation>();
    }

    /// <summary>File operations on one device.</summary>
    public interface IFileService
    {
        event FileOpProgressReportHandler ReportProgress;
        Task<FileServiceResult> ListDirectoryAsync();
        Task<FileServiceResult> ReadFileAsync(string fileName, Stream destination, uint size, CancellationToken cancellationToken);
        Task<FileServiceResult> WriteFileAsync(string fileName, Stream source, CancellationToken cancellationToken);
        Task<FileServiceResult> RemoveFileAsync(string fileName);
    }

    /// <summary>
    /// Moves data in chunks with a short pause between them, as a device link would, reporting the
    /// progress of each chunk and stopping when the token is cancelled.
    /// </summary>
    public class FileService : IFileService
    {
        public const int CHUNK_SIZE = 1024;
        private const int CHUNK_DELAY_MS = 20;
        private readonly DeviceConnection _device;

        public FileService(DeviceConnection device)
        {
            _device = device;
        }

        public event FileOpProgressReportHandler? ReportProgress;

        public Task<FileServiceResult> ListDirectoryAsync()
        {
            lock (_device.Files)
            {
                return Task.FromResult(new FileServiceResult
                {
                    LocalResult = FileOperationsErrorCode.None,
                    ControllerResult = FileOperationResultCode.Ok,
                    Listing = _device.Files.Select(x => new ControllerFileInformation { Name = x.Key, Timestamp = x.Value.Timestamp, Size = (uint)x.Value.Data.Length }).ToList(),
                });
            }
        }

        public async Task<FileServiceResult> ReadFileAsync(string fileName, Stream destination, uint size, CancellationToken cancellationToken)
        {
            byte[] data;
            lock (_device.Files)
            {
                if (!_device.Files.TryGetValue(fileName, out var file))
                {
                    return Result(FileOperationsErrorCode.ControllerError, FileOperationResultCode.FileNotFound);
                }
                data = file.Data;
            }
            return await Transfer(fileName, new MemoryStream(data), destination, cancellationToken);
        }

        public async Task<FileServiceResult> WriteFileAsync(string fileName, Stream source, CancellationToken cancellationToken)
        {
            var received = new MemoryStream();
            FileServiceResult result = await Transfer(fileName, source, received, cancellationToken);
            if (result.LocalResult == FileOperationsErrorCode.None)
            {
                lock (_device.Files)
                {
                    _device.Files[fileName] = (received.ToArray(), DateTime.Now);
                }
            }
            return result;
        }

        public Task<FileServiceResult> RemoveFileAsync(string fileName)
        {
            lock (_device.Files)
            {
                return Task.FromResult(_device.Files.Remove(fileName)
                    ? Result(FileOperationsErrorCode.None, FileOperationResultCode.Ok)
                    : Result(FileOperationsErrorCode.ControllerError, FileOperationResultCode.FileNotFound));
            }
        }

        private async Task<FileServiceResult> Transfer(string fileName, Stream source, Stream destination, CancellationToken cancellationToken)
        {
            long length = source.Length;
            byte[] buffer = new byte[CHUNK_SIZE];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return Result(FileOperationsErrorCode.Canceled, FileOperationResultCode.Ok);
                }
                await Task.Delay(CHUNK_DELAY_MS);
                destination.Write(buffer, 0, read);
                ReportProgress?.Invoke((int)(source.Position * 100 / length), new FileOperationArguments { FileName = fileName });
            }
            return Result(FileOperationsErrorCode.None, FileOperationResultCode.Ok);
        }

        private static FileServiceResult Result(FileOperationsErrorCode local, FileOperationResultCode controller)
        {
            return new FileServiceResult { LocalResult = local, ControllerResult = controller };
        }
    }
}
