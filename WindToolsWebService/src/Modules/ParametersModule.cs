/*
 * Maps the POST endpoints that read, write, poll, export and import device parameters. The
 * parameters and file-operations controllers are resolved once when the routes are mapped and
 * captured by every handler, so all requests share those instances. Each handler delegates to a
 * controller and returns its result as a JSON string built with Newtonsoft's JsonConvert rather
 * than the framework's serializer. The poll read and write routes start polling before they use
 * polled values, and import checks the uploaded parameters before any are written.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using WindToolsWebService.Controllers;
using WindToolsWebService.Models;

namespace WindToolsWebService.Modules
{
    public static class ParametersModule
    {
        public static Microsoft.AspNetCore.Routing.IEndpointRouteBuilder UseParametersEndPoint(this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder endpoints)
        {
            {
                // GetRequiredService throws if a controller isn't registered, so mapping fails at
                // startup rather than on the first request.
                var parametersController = endpoints.ServiceProvider.GetRequiredService<IParametersController>();
                var fileOperationsController = endpoints.ServiceProvider.GetRequiredService<IFileOperationsController>();

                // The body is a JSON array of ParameterModel; the controller's per-parameter get
                // results come back as JSON text.
                endpoints.MapPost(RestPaths.GetParameters, async ([FromBody] List<ParameterModel> parameterModels) =>
                {
                    List<JcaController.Parameters.ParameterAsyncGetResult> result = await parametersController.GetParameters(parameterModels);
                    // Returning a string makes the framework send it as text/plain, so clients
                    // parse the body as JSON themselves.
                    return JsonConvert.SerializeObject(result);
                });

                // Writes the given ids and values and returns the controller's async set results
                // serialized as JSON.
                endpoints.MapPost(RestPaths.SetParameters, async ([FromBody] List<ParameterModel> parameterModels) =>
                {
                    List<JcaController.Parameters.ParameterAsyncSetResult> result = await parametersController.SetParameters(parameterModels);
                    return JsonConvert.SerializeObject(result);
                });

                // The returned HttpStatusCode value is written as the JSON body; it does not set
                // the response status.
                endpoints.MapPost(RestPaths.PollStart, () =>
                {
                    parametersController.StartPollingParameters();
                    return HttpStatusCode.OK;
                });

                // Stops polling; PollGet and PollSetValues start it again on their next call.
                endpoints.MapPost(RestPaths.PollStop, () =>
                {
                    parametersController.StopPollingParameters();
                    return HttpStatusCode.OK;
                });

                // Starts polling before every read, so a client need not call PollStart first,
                // even after PollStop.
                endpoints.MapPost(RestPaths.PollGet, ([FromBody] List<ParameterModel> parameterModels) =>
                {
                    parametersController.StartPollingParameters();
                    List<ParameterModel> result = parametersController.ApplyAndGetPolledParameters(parameterModels);
                    return JsonConvert.SerializeObject(result);
                });

                // Restarts polling as PollGet does, then sets the values through the polled path
                // and returns the controller's synchronous set results.
                endpoints.MapPost(RestPaths.PollSetValues, ([FromBody] List<ParameterModel> updatedParameters) =>
                {
                    parametersController.StartPollingParameters();
                    List<JcaController.Parameters.ParameterSynchronousSetResult> result = parametersController.SetPolledParameterValues(updatedParameters);
                    return JsonConvert.SerializeObject(result);
                });

                // Reads the values, saves them as an indented JSON file under a fresh GUID key,
                // and returns that key with the raw get results.
                endpoints.MapPost(RestPaths.ExportParameters, async ([FromBody] List<ParameterModel> parameterModels) =>
                {
                    List<JcaController.Parameters.ParameterAsyncGetResult> results = await parametersController.GetParameters(parameterModels);
                    List<ParameterModel> resultsModels = new List<ParameterModel>();
                    foreach (var result in results)
                    {
                        resultsModels.Add(ParameterModel.Create(result));
                    }

                    // A new GUID per export gives each export its own temp directory name, so
                    // concurrent exports don't share one.
                    string parameterExportKey = Guid.NewGuid().ToString();
                    // This call sits outside the try, so an IOException while creating the
                    // directory leaves the handler instead of landing in ErrorNotes.
                    Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), parameterExportKey));
                    FileOperationsModel fileModel = new FileOperationsModel();
                    fileModel.DownloadKey = parameterExportKey;

                    // Only IOException is caught: its text goes into ErrorNotes and the response
                    // still carries the download key, so clients check ErrorNotes before
                    // downloading.
                    try
                    {
                        // The file holds ParameterModel id/value pairs, the same shape
                        // ImportParameters reads back.
                        var parametersJsonString = JsonConvert.SerializeObject(resultsModels, Formatting.Indented);
                        await File.WriteAllTextAsync(fileOperationsController.GetTempFileName(parameterExportKey, "parameters.json"), parametersJsonString);
                    }
                    catch (IOException exception)
                    {
                        fileModel.ErrorNotes = exception.ToString();
                    }

                    // Results holds the original get results, not the converted models written to
                    // the file.
                    ParameterExportModel exportResult = new ParameterExportModel()
                    {
                        DownloadFile = fileModel,
                        Results = results
                    };
                    // JsonConvert ignores FileOperationsModel's System.Text.Json enum attribute,
                    // so ErrorCodes appears here as a number.
                    return JsonConvert.SerializeObject(exportResult);
                });

                // Takes a multipart form, reads only its first file, and sets the parameters it
                // lists once they pass validation.
                endpoints.MapPost(RestPaths.ImportParameters, async (HttpContext context) =>
                {
                    List<ParameterModel> parameterModels = new List<ParameterModel>();

                    var parametersFile = context.Request.Form.Files.FirstOrDefault();
                    // GetExtension of a null name returns null, so a missing file fails this check
                    // too; the comparison is case-sensitive, so "values.JSON" is rejected.
                    if (Path.GetExtension(parametersFile?.FileName) != ".json")
                    {
                        // Setting StatusCode before returning the string keeps the 400 while the
                        // ErrorModel is still sent as the body.
                        context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        return JsonConvert.SerializeObject(
                            new ErrorModel()
                            {
                                Url = context.Request.Path,
                                StatusCode = HttpStatusCode.BadRequest,
                                ErrorMessage = "You must include a .json file in the request"
                            }
                        );
                    }

                    using (var streamReader = new StreamReader(parametersFile.OpenReadStream()))
                    {
                        try
                        {
                            // Only read and JSON errors become a 400 carrying the exception text;
                            // any other exception propagates out of the handler.
                            parameterModels = JsonConvert.DeserializeObject<List<ParameterModel>>(await streamReader.ReadToEndAsync());
                        }
                        catch (Exception exception) when (exception is IOException || exception is JsonSerializationException || exception is JsonReaderException)
                        {
                            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                            return JsonConvert.SerializeObject(
                                new ErrorModel()
                                {
                                    Url = context.Request.Path,
                                    StatusCode = HttpStatusCode.BadRequest,
                                    ErrorMessage = exception.ToString()
                                }
                            );
                        }
                    }

                    // A false result rejects the whole file with 400 before SetParameters runs, so
                    // nothing is written.
                    var validateResult = parametersController.ValidateParametersExist(parameterModels);
                    if (!validateResult)
                    {
                        context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        return JsonConvert.SerializeObject(
                            new ErrorModel()
                            {
                                Url = context.Request.Path,
                                StatusCode = HttpStatusCode.BadRequest,
                                ErrorMessage = "Parameters not configured in Application Configuration"
                            }
                        );
                    }

                    // Uses the same set path as the SetParameters endpoint and returns its results
                    // as JSON.
                    var setParameters = await parametersController.SetParameters(parameterModels);
                    return JsonConvert.SerializeObject(setParameters);
                });
                // Returning the builder lets the route registrations be chained.
                return endpoints;
            }
        }
    }
}
