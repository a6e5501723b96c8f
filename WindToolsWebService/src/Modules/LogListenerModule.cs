using System.Globalization;
using System.Net;
using JcaController.Communication;
using JcaController.LoggingInterface;
using WindToolsWebService.Controllers;
using WindToolsWebService.Models;

namespace WindToolsWebService.Modules
{
    public static class LogListenerModule
    {
        /// <summary>
        /// Starts listening for system logs over udp broadcast
        /// </summary>
        [WindToolsMethod(WindToolsHttpMethod.Post, ApiRoute = "LogListener/Start", KebabCaseRoute = false)]
        public static IResult StartListener(HttpContext context, [WindToolsRouteServices] ILogListenerController controller)
        {
            var logListener = controller.LogListener;
            logListener.Start();

            // Returns 200 with the status code value as the body.
            return Results.Ok(HttpStatusCode.OK);
        }

        /// <summary>
        /// Stops listening for system logs over udp broadcast and clears all logs that have been stored
        /// </summary>
        [WindToolsMethod(WindToolsHttpMethod.Post, ApiRoute = "LogListener/Stop", KebabCaseRoute = false)]
        public static IResult StopListener(HttpContext context, [WindToolsRouteServices] ILogListenerController controller)
        {
            var logListener = controller.LogListener;
            logListener.Stop();

            return Results.Ok(HttpStatusCode.OK);

        }

        /// <summary>
        /// Gets the system logs that have occurred since the client last requested them, the request must
        /// contain the device identification information in order to be serialized by the server
        /// </summary>
        [WindToolsMethod(WindToolsHttpMethod.Get, ApiRoute = "LogListener/Get", KebabCaseRoute = false)]
        public static IResult GetRequestedLogInfo(HttpContext context, [WindToolsRouteServices] ILogListenerController controller)
        {
            var logListener = controller.LogListener;

            // A missing or unknown ConnectionType, or a TimeStamp that does not parse, gets a 400.
            if (!Enum.TryParse(context.Request.Query["ConnectionType"], out DeviceConnectionType type))
            {
                return Results.BadRequest(new ErrorModel() { Url = context.Request.Path, StatusCode = HttpStatusCode.BadRequest, ErrorMessage = "You must include a valid 'ConnectionType' as a parameter" });
            }

            var device = new DeviceIdentifier(context.Request.Query["DeviceName"]!, context.Request.Query["SerialNumber"]!, type);

            // The time is parsed with the invariant culture. Logs newer than this time are returned.
            if (!DateTime.TryParse(context.Request.Query["TimeStamp"], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime lastRequested))
            {
                return Results.BadRequest(new ErrorModel() { Url = context.Request.Path, StatusCode = HttpStatusCode.BadRequest, ErrorMessage = "You must include a valid 'TimeStamp' as a parameter" });
            }

            return Results.Ok(logListener.GetLogsFromDevice(device, lastRequested));
        }
    }
}
