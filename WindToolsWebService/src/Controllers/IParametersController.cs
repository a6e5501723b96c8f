/*
 * Declares the contract for reading and writing controller parameters, either as asynchronous
 * batches that return one result type per operation, or through a polled set that is started and
 * stopped separately and written synchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JcaController.Parameters;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
    public interface IParametersController
    {
        Task<List<ParameterAsyncGetResult>> GetParameters(List<ParameterModel> parameters);
        Task<List<ParameterAsyncSetResult>> SetParameters(List<ParameterModel> parameters);
        /// <summary>
        /// Returns one flag for the whole list rather than a result for each parameter.
        /// </summary>
        bool ValidateParametersExist(List<ParameterModel> models);
        List<ParameterModel> ApplyAndGetPolledParameters(List<ParameterModel> parameterModels);
        List<ParameterSynchronousSetResult> SetPolledParameterValues(List<ParameterModel> parameters);
        void StartPollingParameters();
        void StopPollingParameters();
    }
}
