using JcaController.BulkOperations.DataModels;
using WindToolsWebService.Controllers;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using WindToolsWebService.Models;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace WindToolsWebService.Modules
{
    /// <summary>
    /// Handles all bulk operations including Validating and executing zip files and updating or cancelling operations
    /// </summary>
    public static class BulkOperationsModule
    {
        /// <summary>
        /// Defines endpoints on WebApp for handling the bulk operations commands
        /// </summary>
        /// <param name="app"></param>
        /// <returns></returns>
        public static IEndpointRouteBuilder UseBulkOperationsEndpoint(this IEndpointRouteBuilder app)
        {
            // Controllers are resolved once when the routes are registered, so every request
            // shares the same instances and any state they hold.
            var bulkOperationsController = app.ServiceProvider.GetRequiredService<IBulkOperationsController>();
            // Holds the device lock that keeps two bulk runs from driving the same devices at
            // once.
            var deviceOperationsController = app.ServiceProvider.GetRequiredService<IDeviceOperationsController>();


            /* /api-v1/bulk/cumulus-validate
             - Receives the bulk file constructed from cumulus spreadsheet
             - Parses and validates it against the devices attached to the application
             - Returns the parse and validation result */
            app.MapGet(RestPaths.CumulusValidate, async (HttpContext context, [FromQuery(Name = "bulkfile")] string bulkfile) =>
            {
                // NOTE: this isn't thread safe, if we're ever running two gets simultanously it may cause issues
                var result = bulkOperationsController.ParseAndValidateCumulusBulkFile(bulkfile);
                // The result goes back as is, so the framework's own serializer formats it rather
                // than Newtonsoft.
                return result;
            });

            /* /api-v1/bulk/cumulus-execute
             - Executes a bulk update from a cumulus spreadsheet */
            app.MapGet(RestPaths.CumulusExecute, async (HttpContext context, [FromQuery(Name = "bulkfile")] string bulkfile) =>
            {
                // Default reply, used unchanged when the lock below cannot be taken because
                // devices are busy.
                var result = new BulkExecuteResultModel
                {
                    ValidationSuccess = false, 
                    ValidationResponse = "Could not complete bulk operation, devices are currently in use."
                };

                // Only one bulk run may hold the devices; if the lock is refused, the default busy
                // result above is returned.
                if (await deviceOperationsController.LockBulkOperation())
                {
                    // The finally releases the lock even if the update throws, so a failed run
                    // does not leave devices locked.
                    try
                    {
                        result = await bulkOperationsController.ExecuteBulkUpdateFromCumulus(bulkfile);
                    }
                    finally
                    {
                        deviceOperationsController.ReleaseBulkOperation();
                    }
                }

                // Scrub non serializable values from response
                if (result.StageUpdates != null)
                    result.StageUpdates.GeneratedData = null;

                // Serialized with Newtonsoft and returned as a string, after the generated data
                // has been cleared.
                return JsonConvert.SerializeObject(result);
            });

            // Returns progress of a cumulus run; no lock is taken, so it can be polled while the
            // run is going.
            app.MapGet(RestPaths.CumulusGetUpdates, async () =>
            {
                var result = await bulkOperationsController.GetCumulusBulkUpdates();
                return result;
            });


            /* /api-v1/bulk/validate       
             - POST                     
             - Receives zip file        
             - Parses and validates it
             - Returns validation result
             */
            app.MapPost(RestPaths.BulkValidate, async (HttpContext context) =>
            {
                // Only the first uploaded file is read; any others in the form are ignored.
                var file = context.Request.Form.Files.FirstOrDefault();
                // The extension must be exactly ".zip", so ".ZIP" or a file with no extension is
                // refused with 400.
                if (file is null || Path.GetExtension(file?.FileName) != ".zip")
                {
                    var error = new ErrorModel
                    {
                        Url = context.Request.Path,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "No file uploaded or file is not a zip file"
                    };

                    return Results.BadRequest(error);
                }

                // Validation does not take the device lock, so it can run while a bulk update is
                // in progress.
                var result = bulkOperationsController.ParseAndValidateBulkFile(file.OpenReadStream());

                return Results.Ok(result);
            });

            /* /api-v1/bulk/execute
             - Post                      
             - Receives zip file         
             - Executes the bulk update if the devices are not in use
             - Returns execution result */
            app.MapPost(RestPaths.BulkExecute, async (HttpContext context) =>
            {
                // Only the first uploaded file is used; the extension check below is the same as
                // in validate.
                var file = context.Request.Form.Files.FirstOrDefault();
                if (file is null || Path.GetExtension(file?.FileName) != ".zip")
                {
                    var error = new ErrorModel
                    {
                        Url = context.Request.Path,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "No file uploaded or file is not a zip file"
                    };
                    // The status is set by hand because the reply is a plain string and not an
                    // IResult.
                    context.Response.StatusCode = (int)HttpStatusCode.BadRequest;

                    return JsonConvert.SerializeObject(error);
                }

                // Default reply, used unchanged when the devices are already locked by another
                // operation.
                var result = new BulkExecuteResultModel
                {
                    ValidationSuccess = false, 
                    ValidationResponse = "Could not complete bulk operation, devices are currently in use."
                };

                // Only one bulk run may hold the devices at a time.
                if (await deviceOperationsController.LockBulkOperation())
                {
                    try
                    {
                        // The upload stream is read inside the lock, so parsing and running both
                        // finish before the lock is released.
                        result = await bulkOperationsController.ExecuteBulkUpdate(file.OpenReadStream());
                    }
                    finally
                    {
                        // Released in finally so the next bulk request can take the lock even
                        // after a failure.
                        deviceOperationsController.ReleaseBulkOperation();
                    }
                }

                // Scrub non serializable values from response
                if (result.StageUpdates != null)
                    result.StageUpdates.GeneratedData = null;

                // GeneratedData is cleared just above, before the result is turned into JSON.
                return JsonConvert.SerializeObject(result);
            });


            /* /api-v1/bulk/updates
             - GET
             - Returns the latest stage updates of the bulk operation
             */
            app.MapGet(RestPaths.BulkUpdates, (HttpContext context) =>
            {
                // Reads the shared latest progress; the generated config is handled before the
                // result is returned.
                var result = bulkOperationsController.LatestStageUpdates;
                bulkOperationsController.ProcessGeneratedConfigFile(result);
                return result;
            });


            /* /api-v1/bulk/cancel
             - POST
             - Receives a request to cancel operation while operation is IN PROGRESS
             */
            app.MapPost(RestPaths.Cancel, (HttpContext context) =>
            {
                // Only signals the controller and returns 200 straight away, even when no
                // operation is running.
                bulkOperationsController.CancelBulkOperation();
                return HttpStatusCode.OK;
            });

            /* /api-v1/bulk/skip
             - POST
             - Receives a request to skip the next step of an operation while operation is IN PROGRESS
             */
            app.MapPost(RestPaths.Skip, (HttpContext context) =>
            {
                // Only signals the controller and returns 200 whether or not a step was actually
                // skipped.
                bulkOperationsController.SkipNextBulkOperationStep();
                return HttpStatusCode.OK;
            });

            return app;
        }
    }
}
