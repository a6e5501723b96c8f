/*
 * Declares access to device connections: listing them as models, and looking one up by model or by
 * controller index, with a nullable result. It also reads and updates manual device management and
 * lists paired Bluetooth Classic devices.
 */
using JcaController.Communication;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
    public interface IDeviceConnectionManagerController
    {
        public List<DeviceConnectionModel> GetDevices();

        public IDeviceConnectionManager DeviceConnectionManager { get; }

        public IDeviceConnection? GetDeviceConnection(DeviceConnectionModel device);

        public IDeviceConnection? GetDeviceConnection(UInt32 controllerIndex);

        public DeviceManagementModel ManuallyManagingDevices { get; }

        public void UpdateManagedDeviceConnections(DeviceManagementModel deviceManagement);

        public IList<BluetoothClassicDeviceInfo> GetAvailableBluetoothClassicPairedDevices();
    }
}
