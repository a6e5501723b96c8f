using JcaController.BulkOperations.DataModels;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
    // TEMPORARY: filled in by the bulk work.
    public class BulkOperationsController : IBulkOperationsController
    {
        public StageUpdates LatestStageUpdates => throw new NotImplementedException();
        public ParseAndValidateResult ParseAndValidateBulkFile(Stream zipStream) => throw new NotImplementedException();
        public ParseAndValidateResult ParseAndValidateCumulusBulkFile(string fileName) => throw new NotImplementedException();
        public Task<BulkExecuteResultModel> ExecuteBulkUpdate(Stream zipStream) => throw new NotImplementedException();
        public Task<CumulusBulkUpdatesModel> GetCumulusBulkUpdates() => throw new NotImplementedException();
        public Task<BulkExecuteResultModel> ExecuteBulkUpdateFromCumulus(string fileName) => throw new NotImplementedException();
        public void CancelBulkOperation() => throw new NotImplementedException();
        public void SkipNextBulkOperationStep() => throw new NotImplementedException();
        public void ProcessGeneratedConfigFile(StageUpdates update) => throw new NotImplementedException();
    }
}
