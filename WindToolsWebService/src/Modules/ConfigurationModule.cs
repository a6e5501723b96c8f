using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using WindToolsWebService.Controllers;
using WindToolsService.Common;
using System.Net;
using System.IO;
using WindToolsWebService.Models;
using System;

namespace WindToolsWebService.Modules
{
    /// <summary>   Configuration module. </summary>
    public static class ConfigurationModule
    {
        #region RELEASE PATCH APIS

        /// <summary>
        /// Configurations the endpoint.
        /// </summary>
        /// <param name="endpoints">The endpoints.</param>
        /// <returns>A Microsoft AspNetCore Http IEndpointRouteBuilder.</returns>
        public static IEndpointRouteBuilder UseConfigurationEndpoint(this IEndpointRouteBuilder endpoints)
        {
            // Resolved once and shared by every configuration request.
            var configurationController = endpoints.ServiceProvider.GetRequiredService<IConfigurationController>();

            /* /api-v1/configs/current
               GET
               returns ConfigurationModel of current config file
            */
            endpoints.MapGet(RestPaths.CurrentConfig, () =>
            {
                // NOTE: this isn't thread safe, if we're ever running two gets simultaneously it may cause issues
                return JsonConvert.SerializeObject(configurationController.AppConfig);
            });

            // Lists every configuration the controller reports as available.
            endpoints.MapGet(RestPaths.AllConfigsInfo, () =>
            {
                return JsonConvert.SerializeObject(configurationController.GetAvailableConfigs());
            });
            
            /* /api-v1/configs/info/current
               GET
               returns ConfigurationInfo of current config file
            */
            endpoints.MapGet(RestPaths.CurrentConfigInfo, () =>
            {
                // NOTE: this isn't thread safe, if we're ever running two gets simultaneously it may cause issues
                return JsonConvert.SerializeObject(configurationController.AppConfigInfo);
            });

            /* /api-v1/configs/set
               POST
               receives ConfigurationModel (the name + version of the config being set)
               returns ConfigurationModel (Server should return confirmation of what the config was set to)
            */
            endpoints.MapPost(RestPaths.SetConfig, (HttpContext context, [FromBody] ConfigurationModel configModel) =>
            {
                // Checks the name only and not the version, so a known name with an unknown
                // version gets past this check.
                if (configurationController.GetAvailableConfigs().All(x => x.ConfigName != configModel.ConfigName))
                {
                    var error = new ErrorModel
                    {
                        Url = context.Request.Path,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "Configuration could not be found"
                    };
                    context.Response.StatusCode = (int)HttpStatusCode.BadRequest;

                    return JsonConvert.SerializeObject(error);
                }

                // Returns the controller's record of what was actually set.
                return JsonConvert.SerializeObject(configurationController.SetAppConfig(configModel));
            });

            /* /api-v1/configs/convert
               POST
               receives a form with a .jcf file
               returns the converted json object. (this is not a file). This will be sent back to the application to be set as the current config
            */
            endpoints.MapPost(RestPaths.ConvertConfig, (HttpContext context) =>
            {
                // Only the first uploaded file is read, and it must end exactly in ".jcf".
                var file = context.Request.Form.Files.FirstOrDefault();
                if (file is null || Path.GetExtension(file?.FileName) != ".jcf")
                {
                    var error = new ErrorModel
                    {
                        Url = context.Request.Path,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "You must include a .jcf file in the request"
                    };
                    context.Response.StatusCode = (int)HttpStatusCode.BadRequest;

                    return JsonConvert.SerializeObject(error);
                }

                // The converted configuration is sent back as JSON in the body and is not saved as
                // a file here.
                return JsonConvert.SerializeObject(configurationController.ConvertConfigFromLegacy(file.FileName, file.OpenReadStream()));
            });

            /* /api-v1/configs/import
               POST
               receives a form with a .json file
               returns the import result, error if the file is missing
            */
            endpoints.MapPost(RestPaths.ImportConfig, (HttpContext context) =>
            {
                // Only the first uploaded file is read, and it must end exactly in ".json".
                var file = context.Request.Form.Files.FirstOrDefault();
                if (file is null || Path.GetExtension(file?.FileName) != ".json")
                {
                    var error = new ErrorModel
                    {
                        Url = context.Request.Path,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "You must include a .json file in the request"
                    };
                    context.Response.StatusCode = (int)HttpStatusCode.BadRequest;

                    return JsonConvert.SerializeObject(error);
                }


                // The original file name goes to the controller along with the stream.
                return JsonConvert.SerializeObject(configurationController.ImportConfig(file.FileName, file.OpenReadStream()));
            });

            /* /api-v1/configs/export/{ConfigName}/{Version}
               GET
               returns the json file of the configuration given by name and version
            */
            endpoints.MapGet(RestPaths.ExportConfig + "/{ConfigName}/{Version}", async (context) =>
            {
                // Both values come from the route template, so normal matching always supplies
                // them; the null check is a fallback.
                var configModel = new ConfigurationModel
                {
                    ConfigName = context.Request.RouteValues["ConfigName"] as string,
                    Version = context.Request.RouteValues["Version"] as string
                };

                if (configModel.ConfigName == null || configModel.Version == null)
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    await context.Response.WriteAsJsonAsync(new ErrorModel
                    {
                        Url = context.Request.Path,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "Invalid configuration model"
                    });

                    return;
                }

                var availableConfigs = configurationController.GetAvailableConfigs();
                // Name and version must both match an available entry before anything is read from
                // disk.
                if (!availableConfigs.Any(x => x.ConfigName == configModel.ConfigName && x.Version == configModel.Version))
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    await context.Response.WriteAsJsonAsync(new ErrorModel
                    {
                        Url = context.Request.Path,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "Configuration could not be found"
                    });

                    return;
                }

                // The file name is built from the name and version, for example "Base" and "2"
                // give "Base_V2.json".
                var fileName = $"{configModel.ConfigName}_V{configModel.Version}.json";

                // The whole file is read into memory and must exist under the config folder with
                // that exact name.
                var fileBytes = await File.ReadAllBytesAsync(Path.Combine(FilePaths.CONFIG_FILES_PATH, fileName));

                // Headers are set before the body is written, because once the body starts they
                // can no longer change.
                context.Response.ContentType = "application/json";
                // "attachment" makes clients save the reply as a download named after the
                // configuration.
                context.Response.Headers.Append("Content-Disposition", $"attachment; filename={fileName}");

                await context.Response.Body.WriteAsync(fileBytes);
            });

            return endpoints;
        }

        #endregion
    }
}
