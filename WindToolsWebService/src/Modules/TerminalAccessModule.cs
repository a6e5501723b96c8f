/*
 * Maps a POST route that finds a connected device from form fields and, while holding its device
 * lock, asks the terminal access controller to release that device's terminal. Controllers are
 * resolved once when the route is mapped and shared by all requests. An unknown device gets a 400,
 * while a device whose lock can't be taken gets a failure model with HTTP 200.
 */
using Common.Tools;
using JcaController.Communication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System;
using System.Net;
using System.Threading.Tasks;
using WindToolsWebService.Controllers;
using WindToolsWebService.Models;

namespace WindToolsWebService.Modules
{
    public static class TerminalAccessModule
    {
        public static Microsoft.AspNetCore.Routing.IEndpointRouteBuilder UseTerminalAccessEndpoint(this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder endpoints)
        {
            {
                ITerminalAccessController terminalAccessController = endpoints.ServiceProvider.GetRequiredService<ITerminalAccessController>();
                ILogProvider loggerProvider = endpoints.ServiceProvider.GetRequiredService<ILogProvider>();
                var logger = loggerProvider.GetLogger<ITerminalAccessController>();
                IDeviceConnectionManagerController deviceConnectionManagerController = endpoints.ServiceProvider.GetRequiredService<IDeviceConnectionManagerController>();
                IDeviceOperationsController deviceOperationsController = endpoints.ServiceProvider.GetRequiredService<IDeviceOperationsController>();

                endpoints.MapPost(RestPaths.Terminal, async (HttpContext context) =>
                {
                    // Parse out Device Node
                    Enum.TryParse(context.Request.Form["ConnectionType"], out DeviceConnectionType type);
                    // If ConnectionType is missing or isn't an enum member, TryParse leaves type
                    // at the enum's default value and the lookup still runs.
                    DeviceConnectionModel deviceConnectionModel = new DeviceConnectionModel()
                    {
                        SerialNumber = context.Request.Form["SerialNumber"],
                        DeviceName = context.Request.Form["DeviceName"],
                        ConnectionType = type
                    };

                    // The device is matched on serial number, device name and connection type
                    // only.
                    IDeviceConnection device = deviceConnectionManagerController.GetDeviceConnection(deviceConnectionModel);
                    if (device == null)
                    {
                        return Results.BadRequest(
                        new ErrorModel()
                        {
                            Url = context.Request.Path,
                            StatusCode = HttpStatusCode.BadRequest,
                            ErrorMessage = "Device can not be found"
                        });
                    }

                    // ReleaseTerminal runs synchronously inside the lock, so the lock covers only
                    // that call and is dropped as soon as it returns.
                    return Results.Ok(await ExecuteTerminalAccess(deviceOperationsController, device, () => { return terminalAccessController.ReleaseTerminal(device); }));
                });
                return endpoints;
            }
        }

        /// <summary>
        /// The busy reply reuses ReprogrammerModel, so clients read Success and Message from it;
        /// unlike ExecuteReprogramming, this path logs nothing.
        /// </summary>
        private static async Task<object> ExecuteTerminalAccess(IDeviceOperationsController deviceOperationsController, IDeviceConnection device, System.Func<object> func)
        {
            ReprogrammerModel errorResult = new ReprogrammerModel()
            {
                Success = false,
                Message = "Could not open terminal, device currently in use."
            };
            if (await deviceOperationsController.LockDevice(device))
            {
                try
                {
                    // Returning from inside try still runs the finally, so the device is released
                    // after func returns or throws.
                    return func();
                }
                finally
                {
                    deviceOperationsController.ReleaseDevice(device);
                }
            }
            else
            {
                return errorResult;
            }
        }
    }
}
