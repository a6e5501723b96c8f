using JcaController.Communication;
using JcaController.Parameters;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
    /// <summary>
    /// Lists the connected devices, finds one by its identity or index, and hands manual device
    /// management on to the device connection manager.
    /// </summary>
    public class DeviceConnectionManagerController : IDeviceConnectionManagerController
    {
        private IDeviceIndexer _deviceIndexer;

        public DeviceConnectionManagerController(IDeviceConnectionManager deviceConnectionManager, IDeviceIndexer deviceIndexer)
        {
            DeviceConnectionManager = deviceConnectionManager;
            _deviceIndexer = deviceIndexer;
        }

        public IDeviceConnectionManager DeviceConnectionManager { get; private set; }

        /// <summary>
        /// Not managed manually until the first update.
        /// </summary>
        public DeviceManagementModel ManuallyManagingDevices { get; private set; } = new DeviceManagementModel();

        public List<DeviceConnectionModel> GetDevices()
        {
            return DeviceConnectionManager.ConnectedDevices.Select(x => DeviceConnectionModel.Create(x, _deviceIndexer)).ToList();
        }

        /// <summary>
        /// Matches a connected device by name, serial number and connection type.
        /// </summary>
        public IDeviceConnection? GetDeviceConnection(DeviceConnectionModel device)
        {
            return DeviceConnectionManager.ConnectedDevices.FirstOrDefault(x => x.DeviceInformation.DeviceName == device.DeviceName
                && x.DeviceInformation.SerialNumber == device.SerialNumber && x.ConnectionType == device.ConnectionType);
        }

        public IDeviceConnection? GetDeviceConnection(UInt32 controllerIndex)
        {
            return _deviceIndexer.GetDevice(controllerIndex);
        }

        public void UpdateManagedDeviceConnections(DeviceManagementModel deviceManagement)
        {
            ManuallyManagingDevices = deviceManagement;
            DeviceConnectionManager.ManageDevices(deviceManagement.ManuallyManageDevices, deviceManagement.SerialDevices,
                deviceManagement.TcpDevices, deviceManagement.J1939Devices, deviceManagement.BluetoothClassicConnectionFilter);
        }

        public IList<BluetoothClassicDeviceInfo> GetAvailableBluetoothClassicPairedDevices()
        {
            return DeviceConnectionManager.GetPairedBluetoothClassicDevices();
        }
    }
}
