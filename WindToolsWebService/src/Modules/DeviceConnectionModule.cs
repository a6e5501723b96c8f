using System.Net;
using Microsoft.AspNetCore.Mvc;
using JcaController.BulkOperations.DataModels;
using WindToolsWebService.Controllers;
using Newtonsoft.Json;
using JcaController.BulkOperations;
using JcaController.Communication;
using Microsoft.AspNetCore.Http;
using JcaController.Parameters;
using WindToolsWebService.Models;

namespace WindToolsWebService.Modules
{
    /*
     * /api-v1/update-devices
     * - POST of given devices to manage
     * 
     * /api-v1/update-devices/status
     * - GET of the currently managed devices
     */
    /// <summary>   Device management module. </summary>
    public static class DeviceConnectionModule
    {
        /// <summary>   (Extension) defines the endpoint webservice extension for device connection handling. </summary>
        /// <param name="endpoints"> The endpoints to act on.</param>
        /// <returns>   An IEndpointRouteBuilder. </returns>
        public static IEndpointRouteBuilder UseDeviceConnectionEndpoint(this IEndpointRouteBuilder endpoints)
        {
            // Resolved once and shared by every device request.
            var deviceConnectionManagerController = endpoints.ServiceProvider.GetRequiredService<IDeviceConnectionManagerController>();

            /* /api-v1/devices
               GET
             - returns all the devices currently attached to the system
             */
            endpoints.MapGet(RestPaths.Devices, (HttpContext context) =>
            {
                // Returns every attached device, serialized by the framework.
                return deviceConnectionManagerController.GetDevices();
            });
            
            // Update devices management and status
            endpoints.MapGet(RestPaths.UpdateDevicesStatus, (HttpContext context) =>
            {
                // Reports the managed devices that UpdateDevices last set.
                return deviceConnectionManagerController.ManuallyManagingDevices;
            });

            // The request body is bound from JSON into DeviceManagementModel.
            endpoints.MapPost(RestPaths.UpdateDevices, (HttpContext context, [FromBody] DeviceManagementModel deviceModel) =>
            {
                // Always answers 200; any failure inside the update is not shown in the response.
                deviceConnectionManagerController.UpdateManagedDeviceConnections(deviceModel);
                return HttpStatusCode.OK;
            });

            // Lists Bluetooth Classic devices that are already paired.
            endpoints.MapGet(RestPaths.AvailableBluetoothClassicPairedDevices, (HttpContext context) =>
            {
                return deviceConnectionManagerController.GetAvailableBluetoothClassicPairedDevices();
            });

            // The builder is returned so registration calls can be chained.
            return endpoints;
        }
    }
}
