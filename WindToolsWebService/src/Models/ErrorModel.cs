using System.Net;

namespace WindToolsWebService.Models
{
    /// <summary>
    /// Error body returned by the routes; FullException is never filled by the routes shown here.
    /// </summary>
    public class ErrorModel
    {
        /// <summary>
        /// Path that was used for the request
        /// </summary>
        public string Url { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Full exception string to be used for debugging and error reporting
        /// </summary>
        public string FullException { get; set; }
    }
}
