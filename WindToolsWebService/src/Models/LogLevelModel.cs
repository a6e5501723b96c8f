/*
 * Carries a Serilog log level, written as its name by System.Text.Json.
 */
using Serilog.Events;
using System.Text.Json.Serialization;

namespace WindToolsWebService.Models
{
    public class LogLevelModel
    {
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public LogEventLevel LogLevel { get; set; }
    }
}
