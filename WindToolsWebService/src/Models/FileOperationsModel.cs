/*
 * Describes one controller file transfer: name, timestamp, size, progress, error code, contents
 * and download key. Create copies only the name, time and size from a file listing and leaves the
 * other fields at their defaults.
 */
using JcaController.FileOperations;
using System;
using System.Text.Json.Serialization;

namespace WindToolsWebService.Models
{
    public class FileOperationsModel
    {
        public uint ControllerIndex { get; set; }

        public string FileName { get; set; }
        public DateTime FileTime { get; set; }
        public uint FileSize { get; set; }
        public int Progress { get; set; }

        /// <summary>
        /// System.Text.Json writes this enum as its name, while Newtonsoft's JsonConvert ignores
        /// this attribute and writes the number.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public FileOperationsErrorCode ErrorCodes { get; set; }
        public byte[] FileContents { get; set; }
        public string DownloadKey { get; set; }
        public int FileIndex { get; set; }
        public string ErrorNotes { get; set; }

        public FileOperationsModel()
        {
            ErrorNotes = string.Empty;
        }

        public static FileOperationsModel Create(ControllerFileInformation file)
        {
            return new FileOperationsModel()
            {
                FileName = file.Name,
                FileTime = file.Timestamp,
                FileSize = file.Size
            };
        }
    }
}
