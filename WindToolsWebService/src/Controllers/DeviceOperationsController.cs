using JcaController.Communication;

namespace WindToolsWebService.Controllers
{
    /// <summary>
    /// Keeps the locked devices and the bulk lock under one lock object: a device cannot be locked
    /// while a bulk operation runs, and a bulk operation cannot start while any device is locked.
    /// </summary>
    public class DeviceOperationsController : IDeviceOperationsController
    {
        private readonly object _lock = new object();
        private readonly HashSet<IDeviceConnection> _lockedDevices = new HashSet<IDeviceConnection>();
        private bool _bulkLocked;

        public bool IsDeviceLocked(IDeviceConnection device)
        {
            lock (_lock)
            {
                return _bulkLocked || _lockedDevices.Contains(device);
            }
        }

        public Task<bool> LockDevice(IDeviceConnection device)
        {
            lock (_lock)
            {
                return Task.FromResult(!_bulkLocked && _lockedDevices.Add(device));
            }
        }

        public void ReleaseDevice(IDeviceConnection device)
        {
            lock (_lock)
            {
                _lockedDevices.Remove(device);
            }
        }

        public bool IsBulkOperationsLocked()
        {
            lock (_lock)
            {
                return _bulkLocked;
            }
        }

        public Task<bool> LockBulkOperation()
        {
            lock (_lock)
            {
                if (_bulkLocked || _lockedDevices.Count > 0)
                {
                    return Task.FromResult(false);
                }
                _bulkLocked = true;
                return Task.FromResult(true);
            }
        }

        public void ReleaseBulkOperation()
        {
            lock (_lock)
            {
                _bulkLocked = false;
            }
        }
    }
}
