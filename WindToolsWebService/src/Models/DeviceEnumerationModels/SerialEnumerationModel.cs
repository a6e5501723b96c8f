/*
 * Holds serial port names and an AllSerialEnabled flag; the port list starts empty rather than
 * null.
 */
using System.Collections.Generic;

namespace WindToolsWebService.Models.DeviceEnumerationModels
{
    public class SerialEnumerationModel
    {
        public bool AllSerialEnabled { get; set; }
        public List<string> SerialPortsList { get; set; } = new List<string>();
    }
}
