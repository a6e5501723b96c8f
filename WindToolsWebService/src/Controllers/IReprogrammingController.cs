/*
 * Declares the contract for reprogramming a connected device from a named file's bytes, and for
 * querying reprogramming status by a device identifier string.
 */
using System.Threading.Tasks;
using JcaController.Communication;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
    public interface IReprogrammingController
    {
        ReprogrammerModel GetReprogrammerStatus(string deviceGuid);
        Task<ReprogrammerModel> ReprogramController(IDeviceConnection device, byte[] fileData, string fileName);
    }
}
