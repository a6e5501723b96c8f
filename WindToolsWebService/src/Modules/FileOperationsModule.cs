namespace WindToolsWebService.Modules;

using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using WindToolsWebService;
using JcaController.Communication;
using JcaController.Parameters;
using WindToolsWebService.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using WindToolsWebService.Controllers;
using Common.Logging;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Common.Tools;
using Microsoft.AspNetCore.Mvc;
using JcaController.FileOperations;

/// <summary>
/// Holds the module for handling device File Operations
/// </summary>
public static class FileOperationsModule
{
    /// <summary>
    /// Register the endpoint for the api call
    /// </summary>
    /// <param name="endpoints">ASP.NET Default object</param>
    /// <returns>Object for handling method chaining</returns>
    public static IEndpointRouteBuilder UseFileOperationEndpoint(this IEndpointRouteBuilder endpoints)
    {
        // Services are resolved once when the routes are registered, so every request shares these
        // same controller instances.
        IDeviceConnectionManagerController deviceManager = endpoints.ServiceProvider.GetRequiredService<IDeviceConnectionManagerController>();
        IFileOperationsController fileOperationsController = endpoints.ServiceProvider.GetRequiredService<IFileOperationsController>();
        IDeviceOperationsController deviceOperationsController = endpoints.ServiceProvider.GetRequiredService<IDeviceOperationsController>();
        IConfigurationController configurationController = endpoints.ServiceProvider.GetRequiredService<IConfigurationController>();
        ILog? logger = endpoints.ServiceProvider.GetRequiredService<ILogProvider>().GetLogger<IFileOperationsController>();

        endpoints.MapGet(RestPaths.Files,
            async (HttpContext context) =>
            {
                DeviceConnectionModel deviceConnectionModel = GetDeviceConnectionModelFromQuery(context);
                IDeviceConnection? device = deviceManager.GetDeviceConnection(deviceConnectionModel);
                if (device == null)
                {
                    return WriteErrorModelToResponse(context, "Device can not be found");
                }

                // The file list is fetched under the device lock, like every other device
                // operation here, so it cannot run alongside an upload, download or delete on the
                // same device.
                return Results.Ok(await ExecuteFileOperation(deviceOperationsController, logger, device, async () =>
                {
                    return await fileOperationsController.GetFiles(device);
                }));
            });

        endpoints.MapGet(RestPaths.FileProgress,
            (HttpContext context) =>
            {
                // A missing query key reads as null and an empty one as "", so both an absent
                // and an empty Guid are rejected.
                if (string.IsNullOrEmpty(context.Request.Query["Guid"]))
                {
                    return WriteErrorModelToResponse(context, "You must include the 'Guid' as a parameter");
                }

                return Results.Ok(fileOperationsController.GetCurrentFile(context.Request.Query["Guid"]!));
            });

        endpoints.MapGet($"{RestPaths.FileDownload}/{{key}}",
            async context =>
            {
                // The key names a folder under the temp directory, not a file. That folder is
                // expected to hold the result of an earlier download or conversion.
                string key = context.Request.RouteValues["key"]!.ToString()!;
                string path = Path.Combine(Path.GetTempPath(), key);
                // The containment check runs before the directory is touched, so a key such as
                // "..\x" cannot reach outside the temp directory.
                if (!IsPathInsideDirectory(Path.GetTempPath(), path) || !Directory.Exists(path))
                {
                    var errorModel = new ErrorModel
                    {
                        Url = context.Request.Path,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "The file requested for download was not found"
                    };
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    await context.Response.WriteAsJsonAsync(errorModel);
                }
                else
                {
                    string[] filesInDirectory = Directory.GetFiles(path);
                    if (filesInDirectory.Length == 0)
                    {
                        var error = new ErrorModel
                        {
                            Url = context.Request.Path,
                            StatusCode = HttpStatusCode.BadRequest,
                            ErrorMessage = "The file requested for download was not found"
                        };
                        context.Response.StatusCode = StatusCodes.Status400BadRequest;
                        await context.Response.WriteAsJsonAsync(error);
                        return;
                    }

                    // Right now by default there should only be 1 file in the directory.
                    // If in the future we have more then currently this will just take the 1st one.
                    string fileName = Path.GetFileName(filesInDirectory[0])!;
                    // The file is read fully into memory before sending, so peak memory use equals
                    // the file size.
                    byte[] file = await File.ReadAllBytesAsync(Path.Combine(path, fileName));
                    // The name goes into the header unquoted, so a file name containing spaces or
                    // semicolons may be read differently by the browser.
                    context.Response.Headers.Append("Content-Disposition", $"attachment; filename={fileName}");
                    await context.Response.Body.WriteAsync(file);
                }
            });

        endpoints.MapPost(RestPaths.FileDownload,
            async (HttpContext context) =>
            {
                DeviceConnectionModel deviceConnectionModel = GetDeviceConnectionModelFromForm(context);
                List<FileOperationsModel> files = GetFileModels(context);
                IDeviceConnection? device = deviceManager.GetDeviceConnection(deviceConnectionModel);
                if (device == null || files.Count == 0)
                {
                    return WriteErrorModelToResponse(context, "Device can not be found or no files were selected for download");
                }

                // A single selected file is downloaded as it is. Two or more files are bundled
                // into a zip instead.
                if (files.Count == 1)
                {
                    return Results.Ok(await ExecuteFileOperation(deviceOperationsController, logger, device, async () =>
                    {
                        return await fileOperationsController.DownloadFile(device, files);
                    }));

                }

                return Results.Ok(await ExecuteFileOperation(deviceOperationsController, logger, device, async () =>
                {
                    return await fileOperationsController.DownloadFilesZip(device, files);
                }));
            });

        endpoints.MapPost(RestPaths.FileUpload,
            async (HttpContext context) =>
            {
                DeviceConnectionModel deviceConnectionModel = GetDeviceConnectionModelFromForm(context);
                IDeviceConnection? device = deviceManager.GetDeviceConnection(deviceConnectionModel);
                IFormFileCollection files = context.Request.Form.Files;
                if (device == null || files.Count == 0)
                {
                    return WriteErrorModelToResponse(context, "Device can not be found or no files to upload");
                }

                List<FileOperationsModel> fileModels = new List<FileOperationsModel>();
                foreach (IFormFile file in files)
                {
                    // Each upload is buffered completely into a byte array before the device is
                    // locked. Memory use therefore grows with the total upload size.
                    using (var memoryStream = new MemoryStream())
                    {
                        await file.OpenReadStream().CopyToAsync(memoryStream);
                        fileModels.Add(new FileOperationsModel()
                        {
                            FileName = file.FileName,
                            FileContents = memoryStream.ToArray()
                        });
                    }
                }

                return Results.Ok(await ExecuteFileOperation(deviceOperationsController, logger, device, async () =>
                {
                    return await fileOperationsController.UploadFiles(device, fileModels);
                }));
            });

        endpoints.MapPost(RestPaths.LocalDataLog,
            async (HttpContext context) =>
            {
                IFormFileCollection files = context.Request.Form.Files;
                if (files.Count == 0)
                {
                    return WriteErrorModelToResponse(context, "No files to download");

                }

                // These are the parameter descriptions from the current app configuration, which
                // are used to name the CSV columns. Local logs need no device, so this route skips
                // the lock.
                List<ParameterDescriptor> parametersDescriptors = configurationController.AppConfig.Parameters.Select(x => x.Description).ToList();

                return Results.Ok(await fileOperationsController.DownloadConvertLocalDataLogsToCsv(files, parametersDescriptors));
            });

        endpoints.MapPost(RestPaths.FileDelete,
            async (HttpContext context) =>
            {
                DeviceConnectionModel deviceConnectionModel = GetDeviceConnectionModelFromForm(context);
                List<FileOperationsModel> files = GetFileModels(context);
                IDeviceConnection? device = deviceManager.GetDeviceConnection(deviceConnectionModel);
                if (device == null || files.Count == 0)
                {
                    return WriteErrorModelToResponse(context, "Device can not be found or no files to delete");
                }

                return Results.Ok(await ExecuteFileOperation(deviceOperationsController, logger, device, async () =>
                {
                    return await fileOperationsController.RemoveFiles(device, files);
                }));
            });


        // Cancel does not lock the device. It has to reach an operation that already holds the
        // lock.
        endpoints.MapPost(RestPaths.FileCancel,
            (HttpContext context) =>
            {
                // If the Guid field is absent, an empty value is passed to CancelFileOperation.
                // The route still returns OK either way.
                StringValues guid = context.Request.Form["Guid"];
                fileOperationsController.CancelFileOperation(guid!);
                return Results.Ok(HttpStatusCode.OK);
            });

        endpoints.MapPost(RestPaths.DataLog,
            async (HttpContext context) =>
            {
                DeviceConnectionModel deviceConnectionModel = GetDeviceConnectionModelFromForm(context);
                List<FileOperationsModel> files = GetFileModels(context);
                IDeviceConnection? device = deviceManager.GetDeviceConnection(deviceConnectionModel);
                if (device == null || files.Count == 0)
                {
                    return WriteErrorModelToResponse(context, "Device can not be found or no files to download");
                }

                List<ParameterDescriptor> parametersDescriptors = configurationController.AppConfig.Parameters.Select(x => x.Description).ToList();
                return Results.Ok(await ExecuteFileOperation(deviceOperationsController, logger, device, async () =>
                {
                    return await fileOperationsController.DownloadConvertDataLogsToCsv(device, files, parametersDescriptors);
                }));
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
        // Both paths are made absolute so that "..", "." and relative parts are resolved before
        // they are compared.
        string fullBase = Path.GetFullPath(baseDirectory);
        if (!fullBase.EndsWith(Path.DirectorySeparatorChar))
        {
            // The trailing separator stops a sibling folder from matching by prefix. For example,
            // "/tmp2/x" must not pass as inside "/tmp".
            fullBase += Path.DirectorySeparatorChar;
        }

        string fullPath = Path.GetFullPath(path);
        // The length check rejects the base directory itself. Only entries strictly below it
        // count. The ordinal comparison is case-sensitive, even on file systems that ignore case.
        return fullPath.Length > fullBase.Length && fullPath.StartsWith(fullBase, StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds a bad request result holding an error model for the request.
    /// </summary>
    /// <param name="context">Http context given by ASP.NET</param>
    /// <param name="errorMessage">Message describing the error</param>
    /// <returns>A bad request result containing the error model</returns>
    private static IResult WriteErrorModelToResponse(HttpContext context, string errorMessage)
    {
        ErrorModel errorModel = new ErrorModel
        {
            Url = context.Request.Path,
            StatusCode = HttpStatusCode.BadRequest,
            ErrorMessage = errorMessage
        };
        return Results.BadRequest(errorModel);
    }

    /// <summary>
    /// Executes the File Operation safety wrapped for Locking a device.
    /// </summary>
    /// <param name="deviceOperationsController">Device object to operate the file operation on</param>
    /// <param name="logger">Log to log the progress of the operation</param>
    /// <param name="device">Device connection object needed to perform the actual operation</param>
    /// <param name="func">Delegate to execute the actual file operation</param>
    /// <returns>Upon completion of the operation it returns the operation log</returns>
    private static async Task<object> ExecuteFileOperation(IDeviceOperationsController deviceOperationsController,
        ILog? logger, IDeviceConnection device, Func<Task<List<FileOperationsModel>>> func)
    {
        // The result starts out as a FailDeviceInUse entry. That is what gets returned when the
        // lock is not obtained and the operation never runs.
        var result = new List<FileOperationsModel> { new FileOperationsModel { ErrorCodes = FileOperationsErrorCode.FailDeviceInUse, ErrorNotes = "FailDeviceInUse" } };

        logger.Info($"Attempting to lock device {device.DeviceInformation.SerialNumber}");
        bool locked = await deviceOperationsController.LockDevice(device);
        if (locked)
        {
            try
            {
                logger.Info("Locked device, starting file operation.");
                // Any exception from the operation still reaches the caller, but the finally block
                // releases the lock first. Without it, the device would stay locked after a
                // failure.
                result = await func();
            }
            finally
            {
                logger.Info($"Releasing device {device.DeviceInformation.SerialNumber}");
                deviceOperationsController.ReleaseDevice(device);
            }
        }

        return result;
    }

    /// <summary>
    /// Gets a model that contains the basic device connection information needed to connect to a device.
    /// </summary>
    /// <param name="context">Http context given by ASP.NET</param>
    /// <returns>A Device Connection Model of the Device Connection the device info</returns>
    private static DeviceConnectionModel GetDeviceConnectionModelFromQuery(HttpContext context)
    {
        // If the value fails to parse or is missing, TryParse leaves the default
        // DeviceConnectionType in place instead of failing the request.
        Enum.TryParse($"{context.Request.Query["ConnectionType"]}", out DeviceConnectionType type);
        return new DeviceConnectionModel
        {
            SerialNumber = context.Request.Query["SerialNumber"],
            DeviceName = context.Request.Query["DeviceName"],
            ConnectionType = type
        };
    }

    /// <summary>
    /// Gets a model that contains the basic device connection information needed to connect to a device.
    /// </summary>
    /// <param name="context">Http context given by ASP.NET</param>
    /// <returns>A Device Connection Model of the Device Connection the device info</returns>
    private static DeviceConnectionModel GetDeviceConnectionModelFromForm(HttpContext context)
    {
        Enum.TryParse($"{context.Request.Form["ConnectionType"]}", out DeviceConnectionType type);
        return new DeviceConnectionModel
        {
            SerialNumber = context.Request.Form["SerialNumber"],
            DeviceName = context.Request.Form["DeviceName"],
            ConnectionType = type,
        };
    }

    /// <summary>
    /// Gets a list of file models from the file operation request form.
    /// </summary>
    /// <param name="context">Http context given by ASP.NET</param>
    /// <returns>A list of File Operations models of the requested files</returns>
    private static List<FileOperationsModel> GetFileModels(HttpContext context)
    {
        // Every form key containing "FileName" is counted. Entries are then read by index from 0,
        // so the client must send the keys as FileName[0], FileName[1] and so on, without gaps.
        int numberOfFiles = context.Request.Form.Count(x => x.Key.Contains("FileName"));
        var fileModels = new List<FileOperationsModel>();
        for (int i = 0; i < numberOfFiles; i++)
        {
            var fileModel = new FileOperationsModel
            {
                FileName = context.Request.Form[$"FileName[{i}]"],
            };

            // A file size that is missing or not a valid number leaves FileSize at its default.
            if (uint.TryParse(context.Request.Form[$"FileSize[{i}]"], out uint result))
            {
                fileModel.FileSize = result;
            }

            fileModels.Add(fileModel);
        }

        return fileModels;
    }
}
