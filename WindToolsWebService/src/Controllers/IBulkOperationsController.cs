/*
 * Declares the bulk update contract: a bulk file arrives as a zip stream or as a Cumulus file
 * name, and can be parsed and validated or executed. A running operation can be cancelled or have
 * its next step skipped, and its latest stage updates can be read.
 */
using JcaController.BulkOperations;
using JcaController.BulkOperations.DataModels;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
    public interface IBulkOperationsController
    {
        public StageUpdates LatestStageUpdates { get; }

        public ParseAndValidateResult ParseAndValidateBulkFile(Stream zipStream);

        public ParseAndValidateResult ParseAndValidateCumulusBulkFile(string fileName);

        public Task<BulkExecuteResultModel> ExecuteBulkUpdate(Stream zipStream);

        public Task<CumulusBulkUpdatesModel> GetCumulusBulkUpdates();

        public Task<BulkExecuteResultModel> ExecuteBulkUpdateFromCumulus(string fileName);

        public void CancelBulkOperation();

        public void SkipNextBulkOperationStep();

        public void ProcessGeneratedConfigFile(StageUpdates update);
    }
}
