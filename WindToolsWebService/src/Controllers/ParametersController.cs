/*
 * Turns web parameter models into calls on the parameter manager. Reads drop duplicate IDs before
 * making one asynchronous get request. Writes send each value as ToString() text, either
 * asynchronously or, for polled parameters, synchronously through
 * SetRequestByStringWithoutBulkSet. Polling works by handing the requested IDs to the get/set
 * engine and reading back whichever of them it currently polls; the engine is started and stopped
 * separately.
 */
using JcaController.Parameters;
using Common.Logging;
using WindToolsWebService.Models;
using System.Linq;
using Common.Tools;

namespace WindToolsWebService.Controllers
{
    public class ParametersController : IParametersController
    {
        private IParameterManager _parameterManager;
        private IDeviceIndexer _deviceIndexer;
        private ILog _logger;

        public ParametersController(IParameterManager parameterManager, IDeviceIndexer deviceIndexer, ILogProvider logProvider)
        {
            _logger = logProvider.GetLogger<ParametersController>();
            _parameterManager = parameterManager;
            _deviceIndexer = deviceIndexer;
        }

        public async Task<List<ParameterAsyncGetResult>> GetParameters(List<ParameterModel> parameters)
        {
            var parameterIdsToGet = new List<ParameterId>();

            foreach (var item in parameters)
            {
                // Two models count as the same parameter only when both Id and ControllerIndex
                // match. Requesting Id 5 on controller 0 twice yields one ID, while Id 5 on
                // controllers 0 and 1 yields two.
                if (!parameterIdsToGet.Any(x => x.Id == item.ParameterId.Id && x.ControllerIndex == item.ParameterId.ControllerIndex))
                {
                    parameterIdsToGet.Add(item.ParameterId);
                }
            }

            return await _parameterManager.GetRequest(parameterIdsToGet, 3000, 500);
        }

        public async Task<List<ParameterAsyncSetResult>> SetParameters(List<ParameterModel> parameters)
        {
            var parameterSetRequests = new List<ParameterSetByStringRequest>();

            foreach (var item in parameters)
            {
                // Unlike GetParameters, this keeps duplicates: each model becomes one request
                // carrying its value as ToString() text.
                parameterSetRequests.Add(new ParameterSetByStringRequest()
                {
                    ParameterId = item.ParameterId,
                    ParameterValueString = item.Value.ToString(),
                });
            }

            return await _parameterManager.SetRequestByString(parameterSetRequests);
        }

        /// <summary>
        /// Returns false if any model's ParameterId equals no known parameter's description
        /// ParameterId, and true for an empty list. The loop keeps checking after a miss, but the
        /// result does not change.
        /// </summary>
        public bool ValidateParametersExist(List<ParameterModel> models)
        {
            bool valid = true;
            foreach (ParameterModel model in models)
            {
                if (!_parameterManager.Parameters.Any(x => x.Description.ParameterId == model.ParameterId))
                {
                    valid = false;
                }
            }
            return valid;
        }

        public List<ParameterModel> ApplyAndGetPolledParameters(List<ParameterModel> parameterModels)
        {
            var parameterIdsToPoll = parameterModels.Select(x => x.ParameterId).ToList();
            _parameterManager.GetSetEngine.RequestParametersToPoll(parameterIdsToPoll);
            var responseParameterModels = new List<ParameterModel>();

            foreach (var model in parameterModels)
            {
                // Find the Polled IParameter matching the provided model
                var param = _parameterManager.GetSetEngine.PolledParameters.FirstOrDefault(x => x.Description.ParameterId == model.ParameterId);

                // A requested parameter that is not yet in the polled set is left out of the
                // response and only traced, so the result can be shorter than the input.
                if (param is not null)
                {
                    responseParameterModels.Add(ParameterModel.Create(param));
                }
                else
                {
                    _logger.TraceFormat($"Not currently polling parameter {model.ParameterId.Id}, polling {_parameterManager.GetSetEngine.PolledParameters.Count} total parameters," +
                        $"connected to {_deviceIndexer.GetDevice(model.ParameterId.ControllerIndex)?.DeviceInformation.DeviceName ?? "no device"} on controller index {model.ParameterId.ControllerIndex}");
                }
            }

            return responseParameterModels;
        }

        public List<ParameterSynchronousSetResult> SetPolledParameterValues(List<ParameterModel> parameters)
        {
            var parameterSetRequests = new List<ParameterSetByStringRequest>();

            foreach (var item in parameters)
            {
                parameterSetRequests.Add(new ParameterSetByStringRequest()
                {
                    ParameterId = item.ParameterId,
                    ParameterValueString = item.Value.ToString(),
                });
            }

            return _parameterManager.SetRequestByStringWithoutBulkSet(parameterSetRequests);
        }

        public void StartPollingParameters()
        {
            _parameterManager.GetSetEngine.Start();
        }

        public void StopPollingParameters()
        {
            // This is the same StopNoWait call that PagesController makes on the get/set engine
            // when the client's pings time out.
            _parameterManager.GetSetEngine.StopNoWait();
        }
    }
}
