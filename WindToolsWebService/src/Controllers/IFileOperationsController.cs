/*
 * Declares file transfers between the service and a connected device: listing files, downloading
 * them singly, as a zip or converted from data logs to CSV, and uploading and removing them. Each
 * call takes and returns FileOperationsModel lists. The current file can be read, and an operation
 * cancelled, by a device GUID string.
 */
using JcaController.Communication;
using JcaController.Parameters;
using Microsoft.AspNetCore.Http;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
    public interface IFileOperationsController
    {
        public FileOperationsModel GetCurrentFile(string deviceGuid);

        public Task<List<FileOperationsModel>> GetFiles(IDeviceConnection device);

        public Task<List<FileOperationsModel>> DownloadFile(IDeviceConnection device, List<FileOperationsModel> file);

        public Task<List<FileOperationsModel>> DownloadFilesZip(IDeviceConnection device, List<FileOperationsModel> files);

        public Task<List<FileOperationsModel>> DownloadConvertDataLogsToCsv(IDeviceConnection device, List<FileOperationsModel> files, List<ParameterDescriptor> parameterDescriptors);

        public Task<List<FileOperationsModel>> UploadFiles(IDeviceConnection device, List<FileOperationsModel> files);

        public Task<List<FileOperationsModel>> RemoveFiles(IDeviceConnection device, List<FileOperationsModel> files);

        public void CancelFileOperation(string deviceGuid);

        /// <summary>
        /// When the caller passes no file name, it defaults to ControllerFiles.zip.
        /// </summary>
        public String GetTempFileName(String key, String fileName = "ControllerFiles.zip");

        /// <summary>
        /// Converts uploaded form files rather than files read from a device.
        /// </summary>
        public Task<List<FileOperationsModel>> DownloadConvertLocalDataLogsToCsv(IEnumerable<IFormFile> files, List<ParameterDescriptor> parameterDescriptors);

    }
}
