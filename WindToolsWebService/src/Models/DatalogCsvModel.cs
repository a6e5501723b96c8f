using JcaController.Datalogs;
using System.Collections.Generic;

namespace WindToolsWebService.Models
{
    /// <summary>
    /// The model returned to the WebPlatform after downloading a Datalog
    /// </summary>
    public class DatalogCsvModel
    {
        /// <summary>
        /// List of files returned after downloading the datalog.
        /// </summary>
        public List<FileOperationsModel> FileModel { get; set; }

        /// <summary>
        /// The <see cref="JcaController.Datalogs.DataLogError"/> code returned from the downloaded CSV.
        /// </summary>
        public DataLogError ErrorCode { get; set; }

        /// <summary>
        /// One error code per stream, alongside the single overall ErrorCode above.
        /// </summary>
        public List<DataLogError> StreamResults { get; set; }
    }
}
