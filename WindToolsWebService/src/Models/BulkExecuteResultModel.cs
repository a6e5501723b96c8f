/*
 * Extends a bulk parse-and-validate result with a list of download keys for files the bulk
 * operation produces.
 */
using JcaController.BulkOperations.DataModels;
using System.Collections.Generic;

namespace WindToolsWebService.Models
{
    public class BulkExecuteResultModel : ParseAndValidateResult
    {
        public BulkExecuteResultModel()
        {

        }

        /// <summary>
        /// Copies the source result's fields onto this one; DownloadKeys starts empty here, while
        /// the parameterless constructor leaves it null.
        /// </summary>
        public BulkExecuteResultModel(ParseAndValidateResult result)
        {
            base.ValidationSuccess = result.ValidationSuccess;
            base.ValidationResponse = result.ValidationResponse;
            base.Description = result.Description;
            base.DescriptionHeader = result.DescriptionHeader;

            GeneratedDatas = result.GeneratedDatas;
            Stages = result.Stages;
            StageUpdates = result.StageUpdates;
            DownloadKeys = new List<string>();
        }

        public List<string> DownloadKeys { get; set; }
    }
}
