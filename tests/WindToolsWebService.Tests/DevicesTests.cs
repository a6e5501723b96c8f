/*
 * Tests device enumeration and device settings through the service. It covers the device list with
 * master and slave links, manual device management, polled serial ports, the TCP and serial
 * enumeration switches, and the enumeration timeout tied to pings. It also tests the device and
 * bulk locks, taken directly on controllers resolved from the fixture's service container. Tests
 * that change shared settings put them back in finally blocks, so later tests in the shared
 * fixture see the default simulated devices again. Device entries are read by their camelCase
 * serialNumber field.
 */
using System.Net.Http.Json;
using System.Text.Json;
using JcaController.Communication;
using Microsoft.Extensions.DependencyInjection;
using WindToolsService.Common;
using WindToolsWebService.Controllers;

namespace WindToolsWebService.Tests
{
    [Collection(ServiceCollection.NAME)]
    public class DevicesTests
    {
        private readonly ServiceFixture _service;

        public DevicesTests(ServiceFixture service)
        {
            _service = service;
        }

        private async Task<List<JsonElement>> GetDevicesAsync()
        {
            return (await _service.Client.GetFromJsonAsync<List<JsonElement>>("/api-v1/devices"))!;
        }

        private async Task<List<string>> GetSerialNumbersAsync()
        {
            return (await GetDevicesAsync()).Select(x => x.GetProperty("serialNumber").GetString()!).ToList();
        }

        [Fact]
        public async Task DevicesListsMastersSlavesAndVerboseFields()
        {
            await _service.PingAsync();
            List<JsonElement> devices = await GetDevicesAsync();
            // Single fails unless exactly one entry has each serial number.
            JsonElement master = devices.Single(x => x.GetProperty("serialNumber").GetString() == "WTC-1001");
            JsonElement slave = devices.Single(x => x.GetProperty("serialNumber").GetString() == "WTS-2001");

            Assert.True(master.GetProperty("isVerbose").GetBoolean());
            Assert.Equal("1.0.3", master.GetProperty("bootloaderVersion").GetString());
            Assert.True(slave.GetProperty("isSlave").GetBoolean());
            // The slave points at its master by carrying the master's guid in masterGuid.
            Assert.Equal(master.GetProperty("guid").GetString(), slave.GetProperty("masterGuid").GetString());
            Assert.Contains(devices, x => x.GetProperty("connectionType").GetString() == "TCP");
            // Counting distinct controllerIndex values shows that no two listed devices share an
            // index.
            Assert.Equal(devices.Count, devices.Select(x => x.GetProperty("controllerIndex").GetUInt32()).Distinct().Count());
        }

        [Fact]
        public async Task ManualManagementChoosesTheConnectedDevices()
        {
            await _service.PingAsync();
            try
            {
                // Manual mode with only the SIM-COM2 serial port and no TCP devices.
                var management = new { ManuallyManageDevices = true, SerialDevices = new[] { "SIM-COM2" }, TcpDevices = Array.Empty<object>(), BluetoothClassicConnectionFilter = 1 };
                (await _service.Client.PostAsJsonAsync("/api-v1/update-devices", management)).EnsureSuccessStatusCode();

                // Assert.Equal on sequences also checks order, so both devices must be listed in
                // exactly this order.
                Assert.Equal(new[] { "WTC-1002", "WTH-4001" }, await GetSerialNumbersAsync());
                JsonElement status = await _service.Client.GetFromJsonAsync<JsonElement>("/api-v1/update-devices/status");
                Assert.True(status.GetProperty("manuallyManageDevices").GetBoolean());
                Assert.Equal("SIM-COM2", status.GetProperty("serialDevices")[0].GetString());
            }
            finally
            {
                // Turns manual mode off even when an assert above failed, so the default devices
                // come back for later tests.
                await _service.Client.PostAsJsonAsync("/api-v1/update-devices", new { ManuallyManageDevices = false });
            }
            Assert.Contains("WTC-1001", await GetSerialNumbersAsync());
        }

        [Fact]
        public async Task PairedBluetoothClassicDevicesAreListed()
        {
            JsonElement devices = await _service.Client.GetFromJsonAsync<JsonElement>("/api-v1/devices/available-bluetooth-classic-paired-devices");
            Assert.Equal("00:11:22:33:44:55", devices[0].GetProperty("address").GetString());
        }

        [Fact]
        public async Task PolledSerialDevicesAreAddedAndRemovedOnce()
        {
            // Returns the answer's success field whatever the HTTP status is.
            async Task<bool> Post(string route, string port)
            {
                HttpResponseMessage response = await _service.Client.PostAsJsonAsync(route, new { DevicePortName = port });
                return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean();
            }

            // The first add succeeds, a second add of the same port is refused, and COM99 is
            // refused as well.
            Assert.True(await Post("/api-v1/polled-serial-devices", "SIM-COM2"));
            Assert.False(await Post("/api-v1/polled-serial-devices", "SIM-COM2"));
            Assert.False(await Post("/api-v1/polled-serial-devices", "COM99"));
            JsonElement settings = await _service.Client.GetFromJsonAsync<JsonElement>("/api-v1/all-serial-enumeration");
            Assert.Equal("SIM-COM2", settings.GetProperty("serialPortsList")[0].GetString());

            // Removal works once; removing the same port again is refused.
            Assert.True(await Post("/api-v1/remove-polled-serial-device", "SIM-COM2"));
            Assert.False(await Post("/api-v1/remove-polled-serial-device", "SIM-COM2"));

            // A settings file that does not parse reads as the default settings.
            string saved = File.ReadAllText(FilePaths.SERIAL_ENUMERATION_MODEL_PATH);
            try
            {
                File.WriteAllText(FilePaths.SERIAL_ENUMERATION_MODEL_PATH, "not json");
                Assert.True(await Post("/api-v1/polled-serial-devices", "SIM-COM2"));
            }
            finally
            {
                // Restores the saved file even if the add failed, then requests the enumeration
                // settings again.
                File.WriteAllText(FilePaths.SERIAL_ENUMERATION_MODEL_PATH, saved);
                await _service.Client.GetAsync("/api-v1/all-serial-enumeration");
            }
        }

        [Fact]
        public async Task EnumerationSettingsDecideTheConnectedDevices()
        {
            await _service.PingAsync();
            try
            {
                (await _service.Client.PostAsJsonAsync("/api-v1/tcp-enumeration", new { IsEnabled = false })).EnsureSuccessStatusCode();
                // This GET answers with a bare JSON boolean.
                Assert.False(await _service.Client.GetFromJsonAsync<bool>("/api-v1/tcp-enumeration"));
                Assert.DoesNotContain("WTG-3001", await GetSerialNumbersAsync());

                (await _service.Client.PostAsJsonAsync("/api-v1/all-serial-enumeration", new { AllSerialEnabled = false })).EnsureSuccessStatusCode();
                // With TCP and serial enumeration both off, no device is expected to be listed at
                // all.
                Assert.Empty(await GetSerialNumbersAsync());
            }
            finally
            {
                await _service.Client.PostAsJsonAsync("/api-v1/tcp-enumeration", new { IsEnabled = true });
                await _service.Client.PostAsJsonAsync("/api-v1/all-serial-enumeration", new { AllSerialEnabled = true });
            }
            Assert.Contains("WTG-3001", await GetSerialNumbersAsync());
            Assert.Contains("WTC-1001", await GetSerialNumbersAsync());
        }

        [Fact]
        public async Task EnumerationStopsWithoutPingsAndRestartsOnTheNext()
        {
            async Task WaitFor(Func<List<string>, bool> condition)
            {
                // Polls up to 80 times with 100 ms pauses, about eight seconds, and returns
                // quietly if the condition never holds; the assert after each wait does the real
                // check.
                for (int i = 0; i < 80 && !condition(await GetSerialNumbersAsync()); i++)
                {
                    await Task.Delay(100);
                }
            }

            await _service.PingAsync();
            // Moving LastPing a minute into the past on the controller resolved from the container
            // imitates pings having stopped, without having to wait.
            _service.Services.GetRequiredService<IPagesController>().LastPing = DateTime.Now.AddMinutes(-1);
            await WaitFor(x => x.Count == 0);
            Assert.Empty(await GetSerialNumbersAsync());

            await _service.Client.GetAsync("/api-v1/ping");
            // A single ping restarts enumeration, and the device is expected in the very next list
            // without any wait.
            Assert.Contains("WTC-1001", await GetSerialNumbersAsync());
        }

        [Fact]
        public async Task LocksKeepDevicesAndBulkRunsApart()
        {
            await _service.PingAsync();
            var locks = _service.Services.GetRequiredService<IDeviceOperationsController>();
            // The null-forgiving operator assumes the manager finds this device; the test ping
            // above keeps it enumerated.
            IDeviceConnection device = _service.Services.GetRequiredService<IDeviceConnectionManagerController>()
                .GetDeviceConnection(new Models.DeviceConnectionModel { SerialNumber = "WTC-1001", DeviceName = "WindTool Controller", ConnectionType = DeviceConnectionType.Serial })!;

            Assert.True(await locks.LockDevice(device));
            Assert.False(await locks.LockDevice(device));
            // While any device is locked, the bulk lock is refused, and the device's file listing
            // reports FailDeviceInUse.
            Assert.False(await locks.LockBulkOperation());
            string listing = await _service.Client.GetStringAsync("/api-v1/files?SerialNumber=WTC-1001&DeviceName=WindTool%20Controller&ConnectionType=Serial");
            Assert.Contains("FailDeviceInUse", listing);
            locks.ReleaseDevice(device);

            // The bulk lock excludes a second bulk lock and any device lock until it is released.
            Assert.True(await locks.LockBulkOperation());
            Assert.False(await locks.LockBulkOperation());
            Assert.False(await locks.LockDevice(device));
            locks.ReleaseBulkOperation();
            Assert.True(await locks.LockDevice(device));
            // Released at the end so the other tests can use this device.
            locks.ReleaseDevice(device);
        }
    }
}
