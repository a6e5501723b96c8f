/*
 * Declares a lock per device and a single bulk-operation lock. Each lock can be queried, acquired
 * asynchronously with a bool result, and released.
 */
using JcaController.Communication;

namespace WindToolsWebService.Controllers
{
    public interface IDeviceOperationsController
    {
        public bool IsDeviceLocked(IDeviceConnection device);

        public Task<bool> LockDevice(IDeviceConnection device);

        public void ReleaseDevice(IDeviceConnection device);

        public bool IsBulkOperationsLocked();

        public Task<bool> LockBulkOperation();

        public void ReleaseBulkOperation();
    }
}
