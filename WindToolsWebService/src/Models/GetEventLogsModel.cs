/*
 * Names a device and a timestamp string for requesting its event logs.
 */
using JcaController.LoggingInterface;

namespace WindToolsWebService.Models
{
    public class GetEventLogsModel
    {
        public DeviceIdentifier DeviceId { get; set; }
        public string TimeStamp { get; set; }
    }
}
