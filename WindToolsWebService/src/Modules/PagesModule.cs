/*
 * Registers the HTTP endpoints for the app shell page, configuration images, keep-alive pings,
 * version, log level and device-enumeration settings. Every handler is a lambda that shares one
 * page controller and logger, both resolved at registration. The image endpoint checks the
 * requested name against its folder with IsPathInsideDirectory before it reads any file.
 */
namespace WindToolsWebService.Modules;

using System;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using WindToolsWebService.Controllers;
using Common.Logging;
using System.IO;
using WindToolsWebService.Models.DeviceEnumerationModels;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Common.Tools;
using WindToolsWebService.Models;
using WindToolsService.Common;

/// <summary>
/// Class to encapsulate all the logic for handling page requests
/// </summary>
public static class PagesModule
{
    /// <summary>
    /// Register the endpoint for the api call
    /// </summary>
    /// <param name="endpoints">ASP.NET Default object</param>
    /// <returns>Object for handling method chaining</returns>
    public static IEndpointRouteBuilder UsePagesEndpoint(this IEndpointRouteBuilder endpoints)
    {
        // These services are resolved once, when the endpoints are registered, and every request
        // handler below captures and shares the same instances.
        IPagesController pagesController = endpoints.ServiceProvider.GetRequiredService<IPagesController>();
        ILogProvider logProvider = endpoints.ServiceProvider.GetRequiredService<ILogProvider>();
        ILog? logger = logProvider.GetLogger<IPagesController>();

        // Only the path is fixed at startup; the file itself is read again on each request, so a
        // missing or unreadable file surfaces per request in the catch block below.
        string htmlFilePath = Path.Combine(AppContext.BaseDirectory, "wwwroot", "app.html");

        endpoints.MapGet("/", async context =>
        {
            try
            {
                string htmlContent = await File.ReadAllTextAsync(htmlFilePath);
                context.Response.ContentType = "text/html";
                await context.Response.WriteAsync(htmlContent);
            }
            catch (Exception e)
            {
                // On failure the error is logged and the client gets a server error status.
                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                logger.Error($"Exception in the root endpoint in {nameof(PagesModule)}" + e.Message);
                logger.Error($"app.html file path: {htmlFilePath}");
            }
        });

        endpoints.MapGet("/config-images/{ImageName}", async context =>
        {
            // The route value has to name an existing file inside the image folder. This
            // blocks names like "..%2Fsecret" that would escape it.
            if (context.Request.RouteValues["ImageName"] is not string imageName
                || !IsPathInsideDirectory(FilePaths.CONFIG_IMAGES_PATH, Path.Combine(FilePaths.CONFIG_IMAGES_PATH, imageName))
                || !File.Exists(Path.Combine(FilePaths.CONFIG_IMAGES_PATH, imageName)))
            {
                // An invalid name and a file that does not exist get the same 400 response, with
                // an error model as the JSON body.
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsJsonAsync(new ErrorModel()
                    { Url = context.Request.Path, StatusCode = HttpStatusCode.BadRequest, ErrorMessage = "Invalid Image Name" });
                return;
            }

            byte[] imageBytes = await File.ReadAllBytesAsync(Path.Combine(FilePaths.CONFIG_IMAGES_PATH, imageName));
            // The content type is always image/png, whatever extension the requested file has.
            context.Response.ContentType = "image/png";
            await context.Response.Body.WriteAsync(imageBytes);
        });

        endpoints.MapGet(RestPaths.Ping, (HttpContext context) =>
        {
            // Stores local time, not UTC, as the moment of the last ping.
            pagesController.LastPing = DateTime.Now;
            pagesController.NewConnection();
            return HttpStatusCode.OK;
        });

        endpoints.MapGet(RestPaths.Version, (HttpContext context) => pagesController.Version);

        endpoints.MapGet(RestPaths.LogLevel, (HttpContext context) => pagesController.LevelSwitch);

        endpoints.MapPost(RestPaths.LogLevel, ([FromBody] LogLevelModel logLevelModel) =>
        {
            pagesController.LevelSwitch = logLevelModel;
            return HttpStatusCode.OK;
        });

        endpoints.MapPost(RestPaths.PolledSerialDevices,
            ([FromBody] SerialDeviceModel polledDevice) =>
            {
                // The same request body is sent back, with Success set to the controller's result
                // for that port name.
                polledDevice.Success = pagesController.AddPolledSerialDevice(polledDevice.DevicePortName);
                return polledDevice;
            });

        endpoints.MapPost(RestPaths.RemovePolledSerialDevice,
            ([FromBody] SerialDeviceModel polledDeviceToRemove) =>
            {   polledDeviceToRemove.Success = pagesController.RemovePolledDevice(polledDeviceToRemove.DevicePortName);
                return polledDeviceToRemove;
            });

        endpoints.MapGet(RestPaths.TcpEnumeration, (HttpContext context) => pagesController.GetTcpEnumerationStatus());

        endpoints.MapPost(RestPaths.TcpEnumeration, ([FromBody] TcpEnumerationModel tcpEnumerationModel) =>
        {
            pagesController.SetTcpEnumerationStatus(tcpEnumerationModel.IsEnabled);
            return HttpStatusCode.OK;
        });

        endpoints.MapGet(RestPaths.AllSerialEnumeration, (HttpContext context) => pagesController.GetSerialEnumerationStatus());

        endpoints.MapPost(RestPaths.AllSerialEnumeration, ([FromBody] SerialEnumerationModel serialEnumerationModel)=>
        {
            pagesController.SetSerialEnumerationStatus(serialEnumerationModel.AllSerialEnabled);
            return HttpStatusCode.OK;
        });

        return endpoints;
    }

    /// <summary>
    /// Checks whether a path resolves to a location below the given base directory.
    /// </summary>
    /// <param name="baseDirectory">Directory the path has to stay within</param>
    /// <param name="path">Path to check</param>
    /// <returns>True if the path lies below the base directory</returns>
    private static bool IsPathInsideDirectory(string baseDirectory, string path)
    {
        // GetFullPath resolves "." and ".." segments first, so a path such as base/../secret
        // becomes a sibling of base and fails the prefix test.
        string fullBase = Path.GetFullPath(baseDirectory);
        if (!fullBase.EndsWith(Path.DirectorySeparatorChar))
        {
            // The trailing separator stops a sibling folder that shares a prefix from matching:
            // with base /data/img, the path /data/img2/a.png does not start with /data/img/ and is
            // rejected.
            fullBase += Path.DirectorySeparatorChar;
        }

        string fullPath = Path.GetFullPath(path);
        // The length test rejects the base folder itself: an empty name gives Path.Combine(base,
        // "") = base, whose full path is one character shorter than fullBase with its separator.
        // The ordinal comparison is case-sensitive, so a path that differs from the base only in
        // letter case is rejected.
        return fullPath.Length > fullBase.Length && fullPath.StartsWith(fullBase, StringComparison.Ordinal);
    }
}
