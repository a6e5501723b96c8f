/*
 * Holds a single flag telling whether TCP device enumeration is enabled.
 */
namespace WindToolsWebService.Models.DeviceEnumerationModels
{
    public class TcpEnumerationModel
    {
        public bool IsEnabled { get; set; }
    }
}
