/*
 * Holds device management settings: a manual-management flag, optional serial, TCP and J1939
 * device lists, and a Bluetooth Classic filter; the lists are nullable and start null.
 */
using System.Collections.Generic;
using JcaController.Communication;

namespace WindToolsWebService.Models
{
    public class DeviceManagementModel
    {
        public bool ManuallyManageDevices { get; set; }
        public List<string>? SerialDevices { get; set; }
        public List<TcpDeviceConnectionInfo>? TcpDevices { get; set; }
        public List<byte>? J1939Devices { get; set; }
        public BluetoothClassicConnectionFilter BluetoothClassicConnectionFilter { get; set; }
    }
}
