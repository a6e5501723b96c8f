/*
 * Pairs the exported parameters file's download details with the raw per-parameter get results.
 */
using JcaController.Parameters;
using System.Collections.Generic;

namespace WindToolsWebService.Models
{
    public class ParameterExportModel
    {
        public FileOperationsModel DownloadFile { get; set; }
        public List<ParameterAsyncGetResult> Results {  get; set; }
    }
}
