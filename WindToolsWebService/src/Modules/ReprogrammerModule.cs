/*
 * Maps the firmware reprogramming routes: a GET that reports status for the Guid given in the
 * query string, and a POST that takes a device identity and a firmware file from a multipart form.
 * The POST looks up the connected device, buffers the whole file in memory, and runs reprogramming
 * only while it holds the device lock from the device operations controller. The lock is released
 * afterward even if reprogramming throws. Controllers and the logger are resolved once at mapping
 * time and shared by all requests.
 */
using Common.Logging;
using Common.Tools;
using JcaController.BulkOperations;
using JcaController.Communication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using WindToolsWebService.Controllers;
using WindToolsWebService.Models;

namespace WindToolsWebService.Modules
{
    public static class ReprogrammerModule
    {
        public static Microsoft.AspNetCore.Routing.IEndpointRouteBuilder UseReprogramEndPoint(this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder endpoints)
        {
            {
                IDeviceConnectionManagerController deviceConnectionManagerController = endpoints.ServiceProvider.GetRequiredService<IDeviceConnectionManagerController>();
                IDeviceOperationsController deviceOperationsController = endpoints.ServiceProvider.GetRequiredService<IDeviceOperationsController>();
                ILog logger = endpoints.ServiceProvider.GetRequiredService<ILogProvider>().GetLogger<IReprogrammingController>();
                IReprogrammingController reprogrammingController = endpoints.ServiceProvider.GetRequiredService<IReprogrammingController>();

                endpoints.MapGet(RestPaths.ReprogramProgress, (HttpContext context) =>
                {
                    // A missing query key reads as null and an empty one as "", so both an absent
                    // and an empty Guid are rejected.
                    if (string.IsNullOrEmpty(context.Request.Query["Guid"]))
                    {
                        return Results.BadRequest(new ErrorModel()
                        {
                            Url = context.Request.Path,
                            StatusCode = HttpStatusCode.BadRequest,
                            ErrorMessage = "You must include the 'Guid' as a parameter"
                        });
                    }

                    // If the key repeats, StringValues holds all of its values.
                    StringValues guid = context.Request.Query["Guid"];
                    ReprogrammerModel modelResult = reprogrammingController.GetReprogrammerStatus(guid);
                    // Results.Ok serializes with System.Text.Json, so the enum-name attributes on
                    // the models apply here, unlike in the Newtonsoft strings of the parameters
                    // routes.
                    return Results.Ok(modelResult);
                });

                endpoints.MapPost(RestPaths.Reprogram, async (HttpContext context) =>
                {

                    // Parse out Device Node
                    Enum.TryParse(context.Request.Form["ConnectionType"], out DeviceConnectionType type);
                    // If ConnectionType is missing or isn't an enum member, TryParse leaves type
                    // at the enum's default value, and the lookup goes ahead with that type.
                    DeviceConnectionModel deviceConnectionModel = new DeviceConnectionModel()
                    {
                        SerialNumber = context.Request.Form["SerialNumber"],
                        DeviceName = context.Request.Form["DeviceName"],
                        ConnectionType = type
                    };
                    // The lookup gets only the serial number, device name and connection type;
                    // every other model field stays at its default.
                    IDeviceConnection device = deviceConnectionManagerController.GetDeviceConnection(deviceConnectionModel);

                    // Parse out file
                    var firmwareFile = context.Request.Form.Files.FirstOrDefault();
                    // Checked before the upload is read, so a request naming an unknown device
                    // never buffers its file.
                    if (device == null || firmwareFile == null)
                    {
                        return Results.BadRequest(new ErrorModel()
                        {
                            Url = context.Request.Path,
                            StatusCode = HttpStatusCode.BadRequest,
                            ErrorMessage = "Device can not be found or no file was included in the request"
                        });
                    }
                    byte[] fileContents;
                    // The whole image is copied into memory before the lock is taken, so the lock
                    // isn't held while the upload is being read.
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        await firmwareFile.CopyToAsync(memoryStream);
                        fileContents = memoryStream.ToArray();
                    }
                    // The reprogram call is wrapped in a lambda so it runs only once
                    // ExecuteReprogramming holds the lock; a busy device still yields HTTP 200
                    // with Success false.
                    return Results.Ok(await ExecuteReprogramming(deviceOperationsController, logger, device,
                        async () => { return await reprogrammingController.ReprogramController(device, fileContents, firmwareFile.FileName); }));
                });
                return endpoints;
            }
        }

        /// <summary>
        /// Starts from the "in use" failure model and returns it unless LockDevice succeeds; on
        /// success func's result replaces it, and the finally releases the device even when func
        /// throws, in which case the exception still propagates.
        /// </summary>
        private static async Task<object> ExecuteReprogramming(IDeviceOperationsController deviceOperationsController, ILog logger, IDeviceConnection device, System.Func<Task<ReprogrammerModel>> func)
        {
            ReprogrammerModel result = new ReprogrammerModel()
            {
                Success = false,
                Message = "Could not complete reprogramming, device is currently in use."
            };

            // The serial number is logged on both lock and release so the two log lines can be
            // paired for one device.
            logger.Info("Attempting to lock device " + device.DeviceInformation.SerialNumber);
            if (await deviceOperationsController.LockDevice(device))
            {
                try
                {
                    logger.Info("Locked device, starting reprogram.");
                    result = await func();
                }
                finally
                {
                    logger.Info("Releasing device " + device.DeviceInformation.SerialNumber);
                    deviceOperationsController.ReleaseDevice(device);
                }
            }
            return result;
        }
    }
}
