/*
 * Runs controller reprogramming and reports its progress for each device. ReprogramController
 * subscribes a handler bound to the device's GUID, seeds a status entry for that GUID and awaits
 * the reprogrammer. In every case it then removes the entry and unsubscribes. While it runs, each
 * status event rewrites the entry's message and, for some states, its percentage, and
 * GetReprogrammerStatus hands that live entry to callers.
 */
using JcaController.Reprogramming;
using System.Collections.Concurrent;
using Common.Logging;
using WindToolsService.Common;
using WindToolsWebService.Models;
using JcaController.Communication;
using Common.Tools;

namespace WindToolsWebService.Controllers
{
    public class ReprogrammingController : IReprogrammingController
    {
        private IWorkerFactory _workerFactory;

        /// <summary>
        /// Keyed by device connection GUID. An entry exists only while ReprogramController is
        /// running for that device.
        /// </summary>
        private ConcurrentDictionary<string, ReprogrammerModel> _reprogrammerStatus;
        private ILog _logger;

        public ReprogrammingController(IWorkerFactory workerFactory, ILogProvider logProvider)
        {
            _logger = logProvider.GetLogger<ReprogrammingController>();
            _workerFactory = workerFactory;
            _reprogrammerStatus = new ConcurrentDictionary<string, ReprogrammerModel>();
        }

        public async Task<ReprogrammerModel> ReprogramController(IDeviceConnection device, byte[] fileData, string fileName)
        {
            ReprogrammerModel result = new ReprogrammerModel();
            var deviceGuid = DeviceConnectionModel.GetDeviceConnectionGuid(device);

            // The lambda captures deviceGuid so the shared handler method knows which entry to
            // update. It is kept in a variable so the same delegate can be unsubscribed in the
            // finally block.
            EventHandler<ReprogramEventArgs> reprogrammerStatusHandler = (sender, eventArgs) => Reprogrammer_ReprogramStatusUpdate(sender, eventArgs, deviceGuid);
            
            IReprogrammer reprogrammer = _workerFactory.GetReprogrammer();
            reprogrammer.ReprogramStatusUpdate += reprogrammerStatusHandler;

            // The entry is seeded before the reprogrammer starts, so status events raised during
            // the run find it through the dictionary indexer.
            _reprogrammerStatus.TryAdd(deviceGuid, new ReprogrammerModel());

            try
            {
                if (reprogrammer != null)
                {
                    result.Success = await reprogrammer.StartReprogramAsync(device, fileName, fileData);
                }
            }
            finally
            {
                // The entry is removed once reprogramming ends, even when it throws, so a later
                // status query gets a fresh empty model.
                _reprogrammerStatus.TryRemove(deviceGuid, out _);

                reprogrammer.ReprogramStatusUpdate -= reprogrammerStatusHandler;
            }

            return result;
        }

        /// <summary>
        /// Maps each ReprogramState to a display message on the device's entry. Only
        /// ConnectToBootloader and Reprogram touch Status: the first resets it to 0 and the second
        /// copies PercentageComplete, so every other state keeps the last percentage.
        /// </summary>
        private void Reprogrammer_ReprogramStatusUpdate(object sender, ReprogramEventArgs e, string deviceGuid)
        {
            switch (e.CurrentState)
            {
                case ReprogramState.ConnectToBootloader:
                    _reprogrammerStatus[deviceGuid].Message = "Connecting";
                    _reprogrammerStatus[deviceGuid].Status = 0;
                    break;
                    
                case ReprogramState.Rebooting:
                    _reprogrammerStatus[deviceGuid].Message = "Rebooting";
                    break;

                case ReprogramState.Erasing:
                    _reprogrammerStatus[deviceGuid].Message = "Erasing Sector";
                    break;

                case ReprogramState.Reprogram:
                    _reprogrammerStatus[deviceGuid].Message = "Reprogramming...";
                    _reprogrammerStatus[deviceGuid].Status = e.PercentageComplete;
                    break;

                case ReprogramState.Cleanup:
                    _reprogrammerStatus[deviceGuid].Message = "Finalizing";
                    break;

                case ReprogramState.Disconnecting:
                    _reprogrammerStatus[deviceGuid].Message = "Disconnecting";
                    break;

                case ReprogramState.Complete:
                    _reprogrammerStatus[deviceGuid].Message = "Success";
                    break;

                case ReprogramState.Fail:
                    _reprogrammerStatus[deviceGuid].Message = "Fail";
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// While reprogramming runs, this returns the live entry, so callers see later updates on
        /// the same object. Otherwise, including after completion, it returns a new empty model.
        /// </summary>
        public ReprogrammerModel GetReprogrammerStatus(string deviceGuid)
        {
            if (_reprogrammerStatus.TryGetValue(deviceGuid, out var status))
            {
                return status;
            }
            return new ReprogrammerModel();
        }
    }
}
