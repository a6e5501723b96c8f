/*
 * Holds a serial port name and whether the operation on it succeeded.
 */
namespace WindToolsWebService.Models.DeviceEnumerationModels
{
    public class SerialDeviceModel
    {
        public string DevicePortName {  get; set; }
        public bool Success { get; set; }
    }
}
