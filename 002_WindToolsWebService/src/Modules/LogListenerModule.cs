using System.Net;
using JcaController.Communication;
using JcaController.LoggingInterface;
using WindToolsWebService.Controllers;

namespace WindToolsWebService.Modules
{
    public static class LogListenerModule
    {
        /// <summary>
        /// Starts listening for system logs over udp broadcast
        /// </summary>
        [WindToolsMethod(WindToolsHttpMethod.Post, ApiRoute = "LogListener/Start", KebabCaseRoute = false)]
        public static IResult StartListener(HttpContext context, [WindToolsRouteServices] ILogListenerController controllers)
        {
            var logListener = controllers.LogListener;
            logListener.Start();

            // Returns 200 with the status code value as the body.
            return Results.Ok(HttpStatusCode.OK);
        }

        /// <summary>
        /// Stops listening for system logs over udp broadcast and clears all logs that have been stored
        /// </summary>
        [WindToolsMethod(WindToolsHttpMethod.Post, ApiRoute = "LogListener/Stop", KebabCaseRoute = false)]
        public static IResult StopListener(HttpContext context, [WindToolsRouteServices] ILogListenerController controllers)
        {
            var logListener = controllers.LogListener;
            logListener.Stop();

            return Results.Ok(HttpStatusCode.OK);

        }

        /// <summary>
        /// Gets the system logs that have occurred since the client last requested them, the request must
        /// contain the device identification information in order to be serialized by the server
        /// </summary>
        [WindToolsMethod(WindToolsHttpMethod.Get, ApiRoute = "LogListener/Get", KebabCaseRoute = false)]
        public static IResult GetRequestedLogInfo(HttpContext context, [WindToolsRouteServices] ILogListenerController controllers)
        {
            var logListener = controllers.LogListener;

            // A missing or invalid ConnectionType, or a missing TimeStamp, makes Parse throw
            // instead of returning a 400.
            DeviceConnectionType type = Enum.Parse<DeviceConnectionType>(context.Request.Query["ConnectionType"]!);

            var device = new DeviceIdentifier(context.Request.Query["DeviceName"]!, context.Request.Query["SerialNumber"]!, type);

            // The time is parsed with the server culture. Logs newer than this time are returned.
            DateTime lastRequested = DateTime.Parse(context.Request.Query["TimeStamp"]!);

            return Results.Ok(logListener.GetLogsFromDevice(device, lastRequested));
        }
    }
}
